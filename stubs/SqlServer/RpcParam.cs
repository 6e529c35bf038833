// Stand-in replacing Microsoft SQL Server for this project's local runs and tests:
// a parameter value sent with sp_executesql.
using NpgsqlTypes;

namespace SqlServerStandIn;

/// <summary>A named parameter value sent by the client (sp_executesql).</summary>
sealed record RpcParam(string Name, object Value, NpgsqlDbType Type);
