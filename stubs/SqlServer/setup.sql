-- Stand-in replacing Microsoft SQL Server for this project's local runs and tests:
-- objects that let PostgreSQL answer translated T-SQL (schemas, types, operators, functions,
-- catalog views). The stand-in runs this file at every start, in one transaction.

CREATE EXTENSION IF NOT EXISTS citext SCHEMA public;
CREATE SCHEMA IF NOT EXISTS dbo;
DROP SCHEMA IF EXISTS sys CASCADE;
CREATE SCHEMA sys;
DROP SCHEMA IF EXISTS "INFORMATION_SCHEMA" CASCADE;
CREATE SCHEMA "INFORMATION_SCHEMA";
DO $$ BEGIN CREATE DOMAIN dbo.tinyint AS smallint CHECK (VALUE BETWEEN 0 AND 255);
EXCEPTION WHEN duplicate_object THEN NULL; END $$;

-- bit columns (boolean) compared with 0/1, as in [t0].[IsArchived] = 1
CREATE OR REPLACE FUNCTION dbo.bit_eq(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 = ($2 <> 0)';
CREATE OR REPLACE FUNCTION dbo.bit_ne(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 <> ($2 <> 0)';
CREATE OR REPLACE FUNCTION dbo.int_eq(integer, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT ($1 <> 0) = $2';
CREATE OR REPLACE FUNCTION dbo.int_ne(integer, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT ($1 <> 0) <> $2';
-- string + string
CREATE OR REPLACE FUNCTION dbo.concat_ci(citext, citext) RETURNS citext LANGUAGE sql IMMUTABLE STRICT AS 'SELECT ($1::text || $2::text)::citext';
DO $$ BEGIN CREATE OPERATOR dbo.= (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = dbo.bit_eq); EXCEPTION WHEN duplicate_function THEN NULL; END $$;
DO $$ BEGIN CREATE OPERATOR dbo.<> (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = dbo.bit_ne); EXCEPTION WHEN duplicate_function THEN NULL; END $$;
DO $$ BEGIN CREATE OPERATOR dbo.= (LEFTARG = integer, RIGHTARG = boolean, FUNCTION = dbo.int_eq); EXCEPTION WHEN duplicate_function THEN NULL; END $$;
DO $$ BEGIN CREATE OPERATOR dbo.<> (LEFTARG = integer, RIGHTARG = boolean, FUNCTION = dbo.int_ne); EXCEPTION WHEN duplicate_function THEN NULL; END $$;
DO $$ BEGIN CREATE OPERATOR dbo.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = pg_catalog.textcat); EXCEPTION WHEN duplicate_function THEN NULL; END $$;
DO $$ BEGIN CREATE OPERATOR dbo.+ (LEFTARG = citext, RIGHTARG = citext, FUNCTION = dbo.concat_ci); EXCEPTION WHEN duplicate_function THEN NULL; END $$;

-- SUM and AVG of integers stay integers, as in SQL Server (dbo comes before pg_catalog on the search path)
CREATE OR REPLACE AGGREGATE dbo.sum(integer) (SFUNC = int4pl, STYPE = integer);
CREATE OR REPLACE AGGREGATE dbo.sum(bigint) (SFUNC = int8pl, STYPE = bigint);
CREATE OR REPLACE FUNCTION dbo.sum_int2(integer, smallint) RETURNS integer LANGUAGE sql IMMUTABLE
  AS 'SELECT CASE WHEN $1 IS NULL THEN $2::integer WHEN $2 IS NULL THEN $1 ELSE $1 + $2 END';
CREATE OR REPLACE AGGREGATE dbo.sum(smallint) (SFUNC = dbo.sum_int2, STYPE = integer);
CREATE OR REPLACE FUNCTION dbo.avg_int(bigint[]) RETURNS integer LANGUAGE sql IMMUTABLE
  AS 'SELECT CASE WHEN $1[1] = 0 THEN NULL ELSE ($1[2] / $1[1])::integer END';
CREATE OR REPLACE AGGREGATE dbo.avg(integer) (SFUNC = int4_avg_accum, STYPE = bigint[], FINALFUNC = dbo.avg_int, INITCOND = '{0,0}');
CREATE OR REPLACE AGGREGATE dbo.avg(smallint) (SFUNC = int2_avg_accum, STYPE = bigint[], FINALFUNC = dbo.avg_int, INITCOND = '{0,0}');

-- DATETIME keeps 1/300 s: values written by GETDATE() or CAST(... AS DATETIME) are snapped to that grid
-- (stored as timestamp(3)), so that they compare equal with what clients send back as DATETIME parameters
CREATE OR REPLACE FUNCTION dbo.datetime_grid(t timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE STRICT AS $$
SELECT date_trunc('second', t) + round(round((extract(microseconds FROM t)::numeric % 1000000) * 0.0003) / 0.3) * interval '1 millisecond' $$;
CREATE OR REPLACE FUNCTION dbo.getdate() RETURNS timestamp LANGUAGE sql STABLE AS 'SELECT dbo.datetime_grid(statement_timestamp()::timestamp)';
CREATE OR REPLACE FUNCTION dbo.getutcdate() RETURNS timestamp LANGUAGE sql STABLE AS $$SELECT dbo.datetime_grid(statement_timestamp() AT TIME ZONE 'UTC')$$;

-- date parts: DATEADD, DATEDIFF, DATEPART, DATENAME, YEAR, MONTH, DAY
CREATE OR REPLACE FUNCTION dbo.part(p text) RETURNS text LANGUAGE sql IMMUTABLE AS $$
SELECT CASE lower(p) WHEN 'yy' THEN 'year' WHEN 'yyyy' THEN 'year' WHEN 'qq' THEN 'quarter' WHEN 'q' THEN 'quarter'
  WHEN 'mm' THEN 'month' WHEN 'm' THEN 'month' WHEN 'dy' THEN 'dayofyear' WHEN 'y' THEN 'dayofyear'
  WHEN 'dd' THEN 'day' WHEN 'd' THEN 'day' WHEN 'wk' THEN 'week' WHEN 'ww' THEN 'week' WHEN 'dw' THEN 'weekday'
  WHEN 'w' THEN 'weekday' WHEN 'hh' THEN 'hour' WHEN 'mi' THEN 'minute' WHEN 'n' THEN 'minute' WHEN 'ss' THEN 'second'
  WHEN 's' THEN 'second' WHEN 'ms' THEN 'millisecond' WHEN 'mcs' THEN 'microsecond' WHEN 'ns' THEN 'nanosecond'
  WHEN 'isowk' THEN 'iso_week' WHEN 'isoww' THEN 'iso_week' ELSE lower(p) END $$;
CREATE OR REPLACE FUNCTION dbo.part_interval(p text) RETURNS interval LANGUAGE sql IMMUTABLE AS $$
SELECT CASE dbo.part(p) WHEN 'year' THEN interval '1 year' WHEN 'quarter' THEN interval '3 months'
  WHEN 'month' THEN interval '1 month' WHEN 'week' THEN interval '7 days' WHEN 'hour' THEN interval '1 hour'
  WHEN 'minute' THEN interval '1 minute' WHEN 'second' THEN interval '1 second' WHEN 'millisecond' THEN interval '1 millisecond'
  WHEN 'microsecond' THEN interval '1 microsecond' WHEN 'nanosecond' THEN interval '0' ELSE interval '1 day' END $$;
CREATE OR REPLACE FUNCTION dbo.dateadd(p text, n double precision, d timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE
  AS 'SELECT d + trunc(n) * dbo.part_interval(p)';
CREATE OR REPLACE FUNCTION dbo.dateadd(p text, n double precision, d timestamptz) RETURNS timestamptz LANGUAGE sql IMMUTABLE
  AS 'SELECT d + trunc(n) * dbo.part_interval(p)';
CREATE OR REPLACE FUNCTION dbo.dateadd(p text, n double precision, d time) RETURNS time LANGUAGE sql IMMUTABLE
  AS 'SELECT d + trunc(n) * dbo.part_interval(p)';
CREATE OR REPLACE FUNCTION dbo.datediff_big(p text, a timestamp, b timestamp) RETURNS bigint LANGUAGE sql IMMUTABLE AS $$
SELECT CASE dbo.part(p)
  WHEN 'year' THEN (extract(year FROM b) - extract(year FROM a))::bigint
  WHEN 'quarter' THEN (extract(year FROM b) * 4 + extract(quarter FROM b) - extract(year FROM a) * 4 - extract(quarter FROM a))::bigint
  WHEN 'month' THEN (extract(year FROM b) * 12 + extract(month FROM b) - extract(year FROM a) * 12 - extract(month FROM a))::bigint
  WHEN 'week' THEN ((b::date - extract(dow FROM b)::integer) - (a::date - extract(dow FROM a)::integer)) / 7
  WHEN 'hour' THEN (extract(epoch FROM date_trunc('hour', b)) - extract(epoch FROM date_trunc('hour', a)))::bigint / 3600
  WHEN 'minute' THEN (extract(epoch FROM date_trunc('minute', b)) - extract(epoch FROM date_trunc('minute', a)))::bigint / 60
  WHEN 'second' THEN (extract(epoch FROM date_trunc('second', b)) - extract(epoch FROM date_trunc('second', a)))::bigint
  WHEN 'millisecond' THEN ((extract(epoch FROM date_trunc('milliseconds', b)) - extract(epoch FROM date_trunc('milliseconds', a))) * 1000)::bigint
  WHEN 'microsecond' THEN ((extract(epoch FROM b) - extract(epoch FROM a)) * 1000000)::bigint
  WHEN 'nanosecond' THEN ((extract(epoch FROM b) - extract(epoch FROM a)) * 1000000000)::bigint
  ELSE (b::date - a::date)::bigint END $$;
CREATE OR REPLACE FUNCTION dbo.datediff_big(p text, a time, b time) RETURNS bigint LANGUAGE sql IMMUTABLE
  AS $$SELECT dbo.datediff_big(p, date '2000-01-01' + a, date '2000-01-01' + b)$$;
CREATE OR REPLACE FUNCTION dbo.datediff_big(p text, a timestamptz, b timestamptz) RETURNS bigint LANGUAGE sql IMMUTABLE
  AS $$SELECT dbo.datediff_big(p, a AT TIME ZONE 'UTC', b AT TIME ZONE 'UTC')$$;
CREATE OR REPLACE FUNCTION dbo.datediff(p text, a timestamp, b timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT dbo.datediff_big(p, a, b)::integer';
CREATE OR REPLACE FUNCTION dbo.datediff(p text, a time, b time) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT dbo.datediff_big(p, a, b)::integer';
CREATE OR REPLACE FUNCTION dbo.datediff(p text, a timestamptz, b timestamptz) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT dbo.datediff_big(p, a, b)::integer';
CREATE OR REPLACE FUNCTION dbo.datepart(p text, d timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS $$
SELECT (CASE dbo.part(p)
  WHEN 'year' THEN extract(year FROM d) WHEN 'quarter' THEN extract(quarter FROM d) WHEN 'month' THEN extract(month FROM d)
  WHEN 'dayofyear' THEN extract(doy FROM d) WHEN 'day' THEN extract(day FROM d)
  WHEN 'week' THEN floor((extract(doy FROM d) - 1 + extract(dow FROM date_trunc('year', d))) / 7) + 1
  WHEN 'weekday' THEN extract(dow FROM d) + 1 WHEN 'hour' THEN extract(hour FROM d) WHEN 'minute' THEN extract(minute FROM d)
  WHEN 'second' THEN floor(extract(second FROM d))
  WHEN 'millisecond' THEN floor(extract(milliseconds FROM d)) - floor(extract(second FROM d)) * 1000
  WHEN 'microsecond' THEN extract(microseconds FROM d) - floor(extract(second FROM d)) * 1000000
  WHEN 'nanosecond' THEN (extract(microseconds FROM d) - floor(extract(second FROM d)) * 1000000) * 1000
  WHEN 'iso_week' THEN extract(week FROM d) END)::integer $$;
CREATE OR REPLACE FUNCTION dbo.datepart(p text, d time) RETURNS integer LANGUAGE sql IMMUTABLE AS $$SELECT dbo.datepart(p, date '2000-01-01' + d)$$;
CREATE OR REPLACE FUNCTION dbo.datepart(p text, d timestamptz) RETURNS integer LANGUAGE sql IMMUTABLE AS $$SELECT dbo.datepart(p, d::timestamp)$$;
CREATE OR REPLACE FUNCTION dbo.datename(p text, d timestamp) RETURNS citext LANGUAGE sql IMMUTABLE AS $$
SELECT CASE dbo.part(p) WHEN 'month' THEN to_char(d, 'FMMonth') WHEN 'weekday' THEN to_char(d, 'FMDay')
  ELSE dbo.datepart(p, d)::text END::citext $$;
CREATE OR REPLACE FUNCTION dbo.year(d timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT extract(year FROM d)::integer';
CREATE OR REPLACE FUNCTION dbo.month(d timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT extract(month FROM d)::integer';
CREATE OR REPLACE FUNCTION dbo.day(d timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT extract(day FROM d)::integer';

-- strings and numbers
CREATE OR REPLACE FUNCTION dbo.len(text) RETURNS integer LANGUAGE sql IMMUTABLE STRICT AS $$SELECT length(rtrim($1, ' '))$$;
CREATE OR REPLACE FUNCTION dbo.datalength(text) RETURNS integer LANGUAGE sql IMMUTABLE STRICT AS 'SELECT 2 * length($1)';
CREATE OR REPLACE FUNCTION dbo.datalength(bytea) RETURNS integer LANGUAGE sql IMMUTABLE STRICT AS 'SELECT length($1)';
CREATE OR REPLACE FUNCTION dbo.charindex(needle text, haystack text, start integer DEFAULT 1) RETURNS integer LANGUAGE sql IMMUTABLE AS $$
SELECT CASE WHEN needle IS NULL OR haystack IS NULL THEN NULL WHEN needle = '' THEN 0
  WHEN coalesce(start, 1) <= 1 THEN strpos(lower(haystack), lower(needle))
  WHEN strpos(lower(substr(haystack, start)), lower(needle)) = 0 THEN 0
  ELSE strpos(lower(substr(haystack, start)), lower(needle)) + start - 1 END $$;
CREATE OR REPLACE FUNCTION dbo.space(integer) RETURNS text LANGUAGE sql IMMUTABLE STRICT AS $$SELECT repeat(' ', $1)$$;
CREATE OR REPLACE FUNCTION dbo.stuff(text, integer, integer, text) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT overlay($1 placing coalesce($4, '''') from $2 for $3)';
CREATE OR REPLACE FUNCTION dbo.isnumeric(text) RETURNS integer LANGUAGE sql IMMUTABLE
  AS $$SELECT CASE WHEN $1 ~ '^\s*[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?\s*$' THEN 1 ELSE 0 END$$;
CREATE OR REPLACE FUNCTION dbo.round(double precision, integer) RETURNS double precision LANGUAGE sql IMMUTABLE STRICT AS 'SELECT round($1::numeric, $2)::double precision';
CREATE OR REPLACE FUNCTION dbo.log(double precision) RETURNS double precision LANGUAGE sql IMMUTABLE STRICT AS 'SELECT ln($1)';
CREATE OR REPLACE FUNCTION dbo.log(double precision, double precision) RETURNS double precision LANGUAGE sql IMMUTABLE STRICT AS 'SELECT ln($1) / ln($2)';
CREATE OR REPLACE FUNCTION dbo.square(double precision) RETURNS double precision LANGUAGE sql IMMUTABLE STRICT AS 'SELECT $1 * $1';
CREATE OR REPLACE FUNCTION dbo.atn2(double precision, double precision) RETURNS double precision LANGUAGE sql IMMUTABLE STRICT AS 'SELECT atan2($1, $2)';
CREATE OR REPLACE FUNCTION dbo.rand() RETURNS double precision LANGUAGE sql VOLATILE AS 'SELECT random()';
CREATE OR REPLACE FUNCTION dbo.db_name() RETURNS citext LANGUAGE sql STABLE AS 'SELECT current_database()::citext';

-- SCOPE_IDENTITY(): the identity value made last by this session's current request
CREATE OR REPLACE FUNCTION dbo.scope_identity() RETURNS numeric LANGUAGE plpgsql VOLATILE AS $$
BEGIN RETURN lastval(); EXCEPTION WHEN object_not_in_prerequisite_state THEN RETURN NULL; END $$;
-- after rows with explicit identity values (IDENTITY_INSERT, bulk copy) the next generated value follows the largest
CREATE OR REPLACE FUNCTION dbo.resync_identity(tbl regclass) RETURNS void LANGUAGE plpgsql AS $$
DECLARE col name; m bigint;
BEGIN
  SELECT attname INTO col FROM pg_attribute WHERE attrelid = tbl AND attidentity <> '' AND NOT attisdropped;
  IF col IS NULL THEN RETURN; END IF;
  EXECUTE format('SELECT max(%I) FROM %s', col, tbl) INTO m;
  PERFORM setval(pg_get_serial_sequence(tbl::text, col), coalesce(m, 0) + 1, false);
END $$;
CREATE OR REPLACE FUNCTION dbo.table_rows(regclass) RETURNS bigint LANGUAGE plpgsql STABLE AS $$
DECLARE n bigint; BEGIN EXECUTE 'SELECT count(*) FROM ' || $1 INTO n; RETURN n; END $$;

-- catalog views and functions the project's raw SQL and create scripts ask
CREATE VIEW sys.databases AS
  SELECT oid::integer AS database_id, datname::citext AS name FROM pg_database WHERE NOT datistemplate
  UNION ALL SELECT v.id, v.name::citext FROM (VALUES (1, 'master'), (2, 'tempdb'), (3, 'model'), (4, 'msdb')) v(id, name);
CREATE VIEW sys.schemas AS SELECT oid::integer AS schema_id, nspname::citext AS name, 1 AS principal_id FROM pg_namespace;
CREATE VIEW sys.objects AS
  SELECT c.oid::integer AS object_id, c.relname::citext AS name, c.relnamespace::integer AS schema_id, 0 AS parent_object_id,
         (CASE c.relkind WHEN 'v' THEN 'V' ELSE 'U' END)::citext AS type,
         (CASE c.relkind WHEN 'v' THEN 'VIEW' ELSE 'USER_TABLE' END)::citext AS type_desc, false AS is_ms_shipped
  FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace WHERE c.relkind IN ('r', 'v', 'p') AND n.nspname = 'dbo'
  UNION ALL
  SELECT k.oid::integer, k.conname::citext, k.connamespace::integer, k.conrelid::integer,
         (CASE k.contype WHEN 'p' THEN 'PK' WHEN 'u' THEN 'UQ' WHEN 'f' THEN 'F' ELSE 'C' END)::citext,
         (CASE k.contype WHEN 'p' THEN 'PRIMARY_KEY_CONSTRAINT' WHEN 'u' THEN 'UNIQUE_CONSTRAINT'
               WHEN 'f' THEN 'FOREIGN_KEY_CONSTRAINT' ELSE 'CHECK_CONSTRAINT' END)::citext, false
  FROM pg_constraint k JOIN pg_namespace n ON n.oid = k.connamespace WHERE n.nspname = 'dbo';
CREATE VIEW sys.all_objects AS SELECT * FROM sys.objects;
CREATE VIEW sys.tables AS SELECT object_id, name, schema_id, parent_object_id, type, type_desc FROM sys.objects WHERE type = 'U';
CREATE VIEW sys.views AS SELECT object_id, name, schema_id, parent_object_id, type, type_desc FROM sys.objects WHERE type = 'V';
CREATE VIEW sys.foreign_keys AS SELECT object_id, name, schema_id, parent_object_id, type, type_desc FROM sys.objects WHERE type = 'F';
CREATE VIEW sys.key_constraints AS SELECT object_id, name, schema_id, parent_object_id, type, type_desc FROM sys.objects WHERE type IN ('PK', 'UQ');
CREATE VIEW sys.default_constraints AS
  SELECT NULL::integer AS object_id, NULL::citext AS name, NULL::integer AS parent_object_id, NULL::integer AS parent_column_id WHERE false;
CREATE VIEW sys.columns AS
  SELECT a.attrelid::integer AS object_id, a.attname::citext AS name, a.attnum::integer AS column_id,
         NOT a.attnotnull AS is_nullable, a.attidentity <> '' AS is_identity
  FROM pg_attribute a JOIN pg_class c ON c.oid = a.attrelid JOIN pg_namespace n ON n.oid = c.relnamespace
  WHERE a.attnum > 0 AND NOT a.attisdropped AND n.nspname = 'dbo';
CREATE VIEW sys.indexes AS
  SELECT i.indrelid::integer AS object_id, c.relname::citext AS name, (CASE WHEN i.indisprimary THEN 1 ELSE 2 END) AS index_id,
         i.indisunique AS is_unique, i.indisprimary AS is_primary_key
  FROM pg_index i JOIN pg_class c ON c.oid = i.indexrelid JOIN pg_namespace n ON n.oid = c.relnamespace WHERE n.nspname = 'dbo';
CREATE VIEW sys.partitions AS
  SELECT object_id::bigint AS partition_id, object_id, 1 AS index_id, 1 AS partition_number, dbo.table_rows(object_id::oid::regclass) AS rows
  FROM sys.objects WHERE type = 'U';
CREATE OR REPLACE FUNCTION dbo.schema_name(id integer DEFAULT NULL) RETURNS citext LANGUAGE sql STABLE
  AS $$SELECT CASE WHEN id IS NULL THEN 'dbo'::citext ELSE (SELECT nspname::citext FROM pg_namespace WHERE oid = id::oid) END$$;
CREATE OR REPLACE FUNCTION dbo.schema_id(name text DEFAULT 'dbo') RETURNS integer LANGUAGE sql STABLE
  AS 'SELECT oid::integer FROM pg_namespace WHERE lower(nspname) = lower(name)';
CREATE OR REPLACE FUNCTION dbo.object_id(name text, kind text DEFAULT NULL) RETURNS integer LANGUAGE sql STABLE AS $$
WITH p AS (SELECT string_to_array(regexp_replace(name, '[\[\]"]', '', 'g'), '.') AS parts)
SELECT o.object_id FROM sys.objects o, p
WHERE lower(o.name) = lower(parts[array_length(parts, 1)])
  AND (array_length(parts, 1) < 2 OR parts[array_length(parts, 1) - 1] = '' OR lower(dbo.schema_name(o.schema_id)) = lower(parts[array_length(parts, 1) - 1]))
  AND (kind IS NULL OR lower(o.type) = lower(trim(kind))) LIMIT 1 $$;
CREATE VIEW "INFORMATION_SCHEMA"."TABLES" AS
  SELECT current_database()::citext AS "TABLE_CATALOG", n.nspname::citext AS "TABLE_SCHEMA", c.relname::citext AS "TABLE_NAME",
         (CASE c.relkind WHEN 'v' THEN 'VIEW' ELSE 'BASE TABLE' END)::citext AS "TABLE_TYPE"
  FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace WHERE c.relkind IN ('r', 'v', 'p') AND n.nspname = 'dbo';
CREATE VIEW "INFORMATION_SCHEMA"."COLUMNS" AS
  SELECT current_database()::citext AS "TABLE_CATALOG", n.nspname::citext AS "TABLE_SCHEMA", c.relname::citext AS "TABLE_NAME",
         a.attname::citext AS "COLUMN_NAME", a.attnum::integer AS "ORDINAL_POSITION",
         (CASE WHEN a.attnotnull THEN 'NO' ELSE 'YES' END)::citext AS "IS_NULLABLE", format_type(a.atttypid, a.atttypmod)::citext AS "DATA_TYPE"
  FROM pg_attribute a JOIN pg_class c ON c.oid = a.attrelid JOIN pg_namespace n ON n.oid = c.relnamespace
  WHERE a.attnum > 0 AND NOT a.attisdropped AND c.relkind IN ('r', 'v', 'p') AND n.nspname = 'dbo';
