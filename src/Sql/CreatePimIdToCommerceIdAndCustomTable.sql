IF OBJECT_ID(N'dbo.pimIdToCommerceId', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.pimIdToCommerceId
    (
        pimId UNIQUEIDENTIFIER NOT NULL,
        commerceId UNIQUEIDENTIFIER NOT NULL,
        complexId UNIQUEIDENTIFIER NOT NULL,
        mappingType NVARCHAR(50) NOT NULL
    );
    CREATE INDEX IX_pimIdToCommerceId_mappingType ON dbo.pimIdToCommerceId (mappingType, pimId);
END

IF OBJECT_ID(N'dbo.pimActions', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.pimActions
    (
        ActionName NVARCHAR(100) NOT NULL,
        Context NVARCHAR(255) NOT NULL DEFAULT (N'')
    );
END

IF TYPE_ID(N'dbo.IdList') IS NULL
BEGIN
    CREATE TYPE dbo.IdList AS TABLE (Id NVARCHAR(250) NULL);
END

IF TYPE_ID(N'dbo.IdMappingList') IS NULL
BEGIN
    CREATE TYPE dbo.IdMappingList AS TABLE
    (
        pimId UNIQUEIDENTIFIER NOT NULL,
        commerceId UNIQUEIDENTIFIER NOT NULL,
        complexId UNIQUEIDENTIFIER NOT NULL,
        mappingType NVARCHAR(50) NOT NULL
    );
END
