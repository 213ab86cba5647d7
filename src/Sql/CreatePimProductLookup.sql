IF OBJECT_ID(N'dbo.pimProductLookup', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.pimProductLookup
    (
        pimProductId UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        ProductName NVARCHAR(255) NOT NULL
    );
END
