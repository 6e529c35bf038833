// Stand-in replacing Microsoft SQL Server for this project's local runs and tests:
// stores the rows of a SqlBulkCopy (BULKLOAD message after "insert bulk").
using System.Text;
using Npgsql;

namespace SqlServerStandIn;

static class BulkLoad
{
    /// <summary>Reads COLMETADATA and ROW tokens and inserts the rows into the table named by the pending INSERT BULK.</summary>
    public static void Run(Executor executor, byte[] payload, TdsWriter w)
    {
        var target = executor.PendingBulk;
        executor.PendingBulk = null;
        long count = 0;
        try
        {
            if (target == null) throw new StandInException(4804, "Bulk load data was received without an INSERT BULK statement.");
            var r = new TdsReader(payload);
            if (r.Byte() != 0x81) throw new StandInException(4804, "Bulk load data does not start with column metadata.");
            int n = r.UInt16();
            var types = new TdsValue[n];
            var names = new string[n];
            for (int i = 0; i < n; i++)
            {
                r.UInt32(); r.UInt16();
                types[i] = TdsValue.ReadTypeInfo(r);
                if (types[i].Type is 0x22 or 0x23 or 0x63) { int parts = r.Byte(); for (int p = 0; p < parts; p++) r.UsVarChar(); }
                names[i] = r.BVarChar();
            }
            var rows = new List<object[]>();
            while (!r.AtEnd)
            {
                byte token = r.Byte();
                if (token != 0xD1 && token != 0xD2) break;
                var nulls = token == 0xD2 ? r.Bytes((n + 7) / 8) : null;
                var row = new object[n];
                for (int i = 0; i < n; i++)
                    row[i] = nulls != null && (nulls[i / 8] & (1 << (i % 8))) != 0 ? DBNull.Value : types[i].ReadValue(r);
                rows.Add(row);
            }
            // Quoted PostgreSQL names must match case exactly, unlike SQL Server's, so each column
            // name takes the catalog's spelling where one is known.
            var columns = string.Join(", ", names.Select(c => PgEmitter.Quote(executor.Catalog.FixCase(c))));
            // Unlike SQL Server, which stores the BULKLOAD rows directly, this stub sends them as
            // multi-row parameterized INSERTs of at most 1000 rows and about 30000 parameters
            // each, so 40 columns give 750 rows per statement.
            int chunk = Math.Max(1, Math.Min(1000, 30000 / Math.Max(1, n)));
            for (int start = 0; start < rows.Count; start += chunk)
            {
                var sql = new StringBuilder($"INSERT INTO {target.Table} ({columns}) VALUES ");
                using var cmd = new NpgsqlCommand { Connection = executor.Connection() };
                for (int k = start; k < Math.Min(rows.Count, start + chunk); k++)
                {
                    sql.Append(k > start ? ", (" : "(");
                    for (int i = 0; i < n; i++)
                    {
                        cmd.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = types[i].PgType, Value = rows[k][i] });
                        sql.Append(i > 0 ? ", $" : "$").Append(cmd.Parameters.Count);
                    }
                    sql.Append(')');
                }
                cmd.CommandText = sql.ToString();
                count += cmd.ExecuteNonQuery();
            }
            executor.ResyncIdentity(target.Table);
            w.Done(TdsWriter.DoneToken, TdsWriter.DoneCount, 0xC3, count);
        }
        catch (Exception e)
        {
            executor.Error(w, e, TdsWriter.DoneToken, 0xC3);
        }
        finally { executor.Release(); }
    }
}
