-- Part of the Microsoft.Data.SqlClient stand-in: the PostgreSQL database "master" standing for the
-- SQL Server instance. What the program asks of SQL Server's own catalog and functions; each SQL
-- Server database is a schema here (company.sql). Run in database master as a superuser; idempotent.
-- Symbols compare case-insensitively, as under SQL Server's usual _CI_ collations.
DO $$ BEGIN
  CREATE COLLATION public.ci (provider = icu, locale = 'und-u-ks-level2', deterministic = false);
EXCEPTION WHEN duplicate_object THEN NULL; END $$;

CREATE SCHEMA IF NOT EXISTS sys;
GRANT USAGE ON SCHEMA sys TO PUBLIC;

CREATE OR REPLACE VIEW sys.databases AS
SELECT nspname::text COLLATE public.ci AS name, 0 AS state
FROM pg_namespace
WHERE nspname NOT LIKE 'pg\_%' AND nspname NOT IN ('information_schema', 'public', 'sys');
GRANT SELECT ON sys.databases TO PUBLIC;

-- 1 when the login may use the database (schema), 0 when not, NULL when there is none.
CREATE OR REPLACE FUNCTION public.has_dbaccess(db text) RETURNS int LANGUAGE sql STABLE AS $$
  SELECT CASE WHEN has_schema_privilege(oid, 'USAGE') THEN 1 ELSE 0 END FROM pg_namespace WHERE nspname = db COLLATE "C"
$$;

-- Non-null when the table or view exists: '[db].dbo.table' (brackets optional) or a name on the search path.
CREATE OR REPLACE FUNCTION public.object_id(obj text, typ text DEFAULT NULL) RETURNS int LANGUAGE sql STABLE AS $$
  SELECT CASE WHEN m IS NULL THEN to_regclass(lower(regexp_replace(obj, '^.*\.', '')))::oid::int
    ELSE (SELECT c.oid::int FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
          WHERE n.nspname = replace(m[1], ']]', ']') AND c.relname = lower(m[2]) AND c.relkind IN ('r', 'v', 'p', 'm')) END
  FROM (SELECT regexp_match(obj, '^\[?(.*?)\]?\.[^.]*\.\[?([^.\]]*)\]?$') AS m) x
$$;

CREATE OR REPLACE FUNCTION public.getdate() RETURNS timestamp LANGUAGE sql STABLE AS $$ SELECT localtimestamp $$;

CREATE OR REPLACE FUNCTION public.dateadd(part text, n int, ts timestamp) RETURNS timestamp LANGUAGE sql STABLE AS $$
  SELECT ts + (n || ' ' || CASE lower(part)
    WHEN 'dd' THEN 'day' WHEN 'd' THEN 'day' WHEN 'mm' THEN 'month' WHEN 'm' THEN 'month'
    WHEN 'yy' THEN 'year' WHEN 'yyyy' THEN 'year' WHEN 'wk' THEN 'week' WHEN 'ww' THEN 'week'
    WHEN 'hh' THEN 'hour' WHEN 'mi' THEN 'minute' WHEN 'n' THEN 'minute' WHEN 'ss' THEN 'second' WHEN 's' THEN 'second'
    ELSE lower(part) END)::interval
$$;

CREATE OR REPLACE FUNCTION public.month(ts timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS $$ SELECT extract(month FROM ts)::int $$;
CREATE OR REPLACE FUNCTION public.year(ts timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS $$ SELECT extract(year FROM ts)::int $$;
