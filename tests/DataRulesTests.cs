/*
 * Unit tests for the connector's data helpers, built from in-memory inputs with no database: id
 * maps looked up from either side, table-valued filter records, protobuf byte round trips, DataRow
 * parsing with defaults, and URL and DataSet helpers. The three Guids are drawn once and shared by
 * every test in the class.
 */
using System.Data;
using Jalnotec.Pim.Connector.B2BCommerce.Extensions;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Data;
using Jalnotec.Pim.Data;
using Jalnotec.Pim.Data.Protos;
using Microsoft.Data.SqlClient.Server;

namespace Jalnotec.Pim.Connector.B2BCommerce.Tests;

public class DataRulesTests
{
    private static readonly Guid PimId = Guid.NewGuid();
    private static readonly Guid CommerceId = Guid.NewGuid();
    private static readonly Guid WebsiteId = Guid.NewGuid();

    [Fact]
    public void IdMap_looks_ids_up_both_ways()
    {
        var map = new IdMap(new Dictionary<Guid, Guid> { [PimId] = CommerceId }, IdMappingType.Brand);

        // The map is expected to answer from either side: the PIM id gives the commerce id with
        // reversed false, and the commerce id gives the PIM id with reversed true.
        Assert.True(map.TryGetValue(PimId, out var commerceId, out var reversed));
        Assert.Equal((CommerceId, false), (commerceId, reversed));
        Assert.True(map.TryGetValue(CommerceId, out var pimId, out reversed));
        Assert.Equal((PimId, true), (pimId, reversed));
        Assert.False(map.ContainsKey(Guid.NewGuid()));
        // The Keys conversion yields the PIM side; the default conversion yields the commerce
        // side.
        Assert.Equal([PimId], map.AsTableFilter(IdMapTableFilterConversion.Keys));
        Assert.Equal([CommerceId], map.AsTableFilter());

        var added = Guid.NewGuid();
        // CreateNewWith is expected to return a wider map and leave the original without the added
        // id.
        var wider = map.CreateNewWith(new IdMappingCollection { new IdMapping { PimId = added, CommerceId = added } });
        Assert.True(wider.ContainsKey(added));
        Assert.False(map.ContainsKey(added));
    }

    [Fact]
    public void IdMap_keyed_by_website_looks_up_the_pair_both_ways()
    {
        var map = new IdMap(new Dictionary<(Guid, Guid), Guid> { [(WebsiteId, PimId)] = CommerceId }, IdMappingType.Category);

        // Keyed by (website, id), the website has to match, while the bare commerce id alone still
        // finds the PIM id.
        Assert.True(map.TryGetValue((WebsiteId, PimId), out var commerceId, out _));
        Assert.Equal(CommerceId, commerceId);
        Assert.True(map.TryGetValue((WebsiteId, CommerceId), out var pimId, out _));
        Assert.Equal(PimId, pimId);
        Assert.False(map.TryGetValue((Guid.NewGuid(), PimId), out _, out _));
        Assert.True(map.TryGetValue(CommerceId, out pimId, out _));
        Assert.Equal(PimId, pimId);
    }

    [Fact]
    public void Table_value_filters_send_one_typed_id_column()
    {
        // Three ids with one repeat give two records, so duplicates are expected to be dropped;
        // each record has one uniqueidentifier column named Id.
        IEnumerable<SqlDataRecord> guids = new TableValueParameterFilter<Guid>([PimId, PimId, CommerceId]);
        var records = guids.ToList();
        Assert.Equal(2, records.Count);
        Assert.Equal(SqlDbType.UniqueIdentifier, records[0].GetSqlMetaData(0).SqlDbType);
        Assert.Equal("Id", records[0].GetName(0));

        IEnumerable<SqlDataRecord> strings = new TableValueParameterFilter<string>(["A-1"]) { StringMaxLength = 40 };
        var text = strings.Single().GetSqlMetaData(0);
        Assert.Equal((SqlDbType.VarChar, 40L), (text.SqlDbType, text.MaxLength));

        IEnumerable<SqlDataRecord> unsupported = new TableValueParameterFilter<DateTime>([DateTime.Now]);
        // DateTime is not a supported element type, and the throw is expected only once the
        // records are enumerated.
        Assert.Throws<InvalidOperationException>(() => unsupported.ToList());

        var parameter = new TableValueParameterFilter<Guid>().AsSqlParameter();
        Assert.Equal(("idList", SqlDbType.Structured, "dbo.IdList"), (parameter.ParameterName, parameter.SqlDbType, parameter.TypeName));

        var collection = new IdMappingCollection { CollectionMappingType = IdMappingType.Category };
        collection.Add(new IdMapping { PimId = PimId, CommerceId = CommerceId, ComplexId = WebsiteId });
        IEnumerable<SqlDataRecord> mappings = collection;
        var mapping = mappings.Single();
        // A mapping record is expected to carry the PIM id, the commerce id, the website as
        // ComplexId and the mapping type by name.
        Assert.Equal((PimId, CommerceId, WebsiteId, "Category"), (mapping.GetGuid(0), mapping.GetGuid(1), mapping.GetGuid(2), mapping.GetString(3)));
    }

    [Fact]
    public void Protobuf_result_sets_survive_the_byte_round_trip()
    {
        var set = new ResultSetWithContextProto<PropertyProto, PropertySyncContextProto> { Total = 3 };
        set.Items.Add(new PropertyProto { Id = PimId, Name = "Color", DisplayName = "Colour" });

        var copy = set.ConvertToByteArray().ConvertFromByteArray<ResultSetWithContextProto<PropertyProto, PropertySyncContextProto>>();

        Assert.Equal(3, copy.Total);
        Assert.Equal((PimId, "Color", "Colour"), (copy.Items.Single().Id, copy.Items.Single().Name, copy.Items.Single().DisplayName));
        // A 2048-byte array against a limit of 0.001 is expected to be refused as too large.
        Assert.Throws<NotSupportedException>(() => ByteArrayExtensions.CheckLargeSize(new byte[2048], 0.001f));
    }

    [Fact]
    public void Column_values_parse_or_fall_back_to_the_default()
    {
        var table = new DataTable();
        table.Columns.Add("Id");
        table.Columns.Add("Count");
        table.Columns.Add("On");
        var row = table.Rows.Add(PimId.ToString(), "x", "2026-12-13T10:00:00+00:00");

        Assert.Equal(PimId, row.ParseColumnValue<Guid>("Id"));
        // "x" does not parse as an int, so the given default 7 comes back; a missing column also
        // gives its default, and a null row gives Guid.Empty.
        Assert.Equal(7, row.ParseColumnValue("Count", 7));
        Assert.Equal(new DateTimeOffset(2026, 12, 13, 10, 0, 0, TimeSpan.Zero), row.ParseColumnValue<DateTimeOffset?>("On"));
        Assert.Equal("none", row.ParseColumnValue("Missing", "none"));
        Assert.Equal(Guid.Empty, ((DataRow?)null).ParseColumnValue<Guid>("Id"));
        Assert.True(table.HasRows());
    }

    [Fact]
    public void Compatibility_helpers_make_url_segments_and_find_tables()
    {
        // Spaces are trimmed, "&" and "#" are dropped and words are joined by single hyphens; the
        // encoded é and the underscores are expected to vanish as well.
        Assert.Equal("Salt-And-Pepper-Mill-2", " Salt & Pepper Mill #2 ".ToFriendlyUrl());
        Assert.Equal("Caf-a-b", "Caf%C3%A9 a_-_b".ToFriendlyUrl());
        Assert.True("Color".ContainsInsensitive("COLOR"));
        // "Colors" against "color" is false, so the match is expected to be on the whole string,
        // not a substring.
        Assert.False("Colors".ContainsInsensitive("color"));

        var dataSet = new DataSet();
        dataSet.Tables.Add("Product");
        Assert.Same(dataSet.Tables[0], dataSet.GetRequiredDataTable("Product"));
        Assert.Null(dataSet.GetDataTable("Category"));
        Assert.Throws<InvalidDataException>(() => dataSet.GetRequiredDataTable("Category"));
    }
}
