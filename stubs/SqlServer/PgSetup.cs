// SQL Server stand-in, T-SQL side: the PostgreSQL objects that the translated SQL relies on.
// They live in schema "tsql" (on every session's search_path) plus a few casts, which PostgreSQL
// keeps per database. Installed once per PostgreSQL database, guarded by a version comment on the
// schema and an advisory lock, so several stand-in processes can start at once.
using System.Collections.Concurrent;
using Npgsql;

namespace SqlServerStandIn
{
    static class PgSetup
    {
        const string Version = "sqlserver-standin 3";
        static readonly ConcurrentDictionary<string, bool> Done = new ConcurrentDictionary<string, bool>();

        public static void Ensure(NpgsqlConnection conn)
        {
            string key = conn.Host + ":" + conn.Port + "/" + conn.Database;
            if (Done.ContainsKey(key)) return;
            using (var tx = conn.BeginTransaction())
            {
                using (var lk = new NpgsqlCommand("SELECT pg_advisory_xact_lock(7311001)", conn, tx)) lk.ExecuteNonQuery();
                object mark;
                using (var q = new NpgsqlCommand(
                    "SELECT obj_description(oid, 'pg_namespace') FROM pg_namespace WHERE nspname = 'tsql'", conn, tx))
                    mark = q.ExecuteScalar();
                if (mark as string != Version)
                {
                    using (var c = new NpgsqlCommand(Script, conn, tx)) c.ExecuteNonQuery();
                    using (var c = new NpgsqlCommand("COMMENT ON SCHEMA tsql IS '" + Version + "'", conn, tx)) c.ExecuteNonQuery();
                }
                tx.Commit();
            }
            Done[key] = true;
        }

        // Conversions follow SQL Server's string rules: '' becomes 0 for int/bigint/smallint/float
        // and bit, 1900-01-01 for datetime/date; a string that is not a number is an error (as is ''
        // for decimal). They use the types' input functions, so they never call themselves through
        // the casts defined with them.
        const string Script = @"
CREATE SCHEMA IF NOT EXISTS tsql;

CREATE OR REPLACE FUNCTION tsql.cv_int4(s text) RETURNS int4 LANGUAGE sql IMMUTABLE STRICT AS
$$ SELECT CASE WHEN btrim(s) = '' THEN 0 ELSE int4in(btrim(s)::cstring) END $$;
CREATE OR REPLACE FUNCTION tsql.cv_int8(s text) RETURNS int8 LANGUAGE sql IMMUTABLE STRICT AS
$$ SELECT CASE WHEN btrim(s) = '' THEN 0 ELSE int8in(btrim(s)::cstring) END $$;
CREATE OR REPLACE FUNCTION tsql.cv_int2(s text) RETURNS int2 LANGUAGE sql IMMUTABLE STRICT AS
$$ SELECT CASE WHEN btrim(s) = '' THEN 0 ELSE int2in(btrim(s)::cstring) END $$;
CREATE OR REPLACE FUNCTION tsql.cv_numeric(s text) RETURNS numeric LANGUAGE sql IMMUTABLE STRICT AS
$$ SELECT numeric_in(btrim(s)::cstring, 0, -1) $$;
CREATE OR REPLACE FUNCTION tsql.cv_float8(s text) RETURNS float8 LANGUAGE sql IMMUTABLE STRICT AS
$$ SELECT CASE WHEN btrim(s) = '' THEN 0 ELSE float8in(btrim(s)::cstring) END $$;
CREATE OR REPLACE FUNCTION tsql.cv_timestamp(s text) RETURNS timestamp LANGUAGE sql STABLE STRICT AS
$$ SELECT CASE WHEN btrim(s) = '' THEN timestamp '1900-01-01' ELSE timestamp_in(btrim(s)::cstring, 0, -1) END $$;
CREATE OR REPLACE FUNCTION tsql.cv_date(s text) RETURNS date LANGUAGE sql STABLE STRICT AS
$$ SELECT CASE WHEN btrim(s) = '' THEN date '1900-01-01' ELSE date_in(btrim(s)::cstring) END $$;
CREATE OR REPLACE FUNCTION tsql.cv_bool(s text) RETURNS bool LANGUAGE sql IMMUTABLE STRICT AS
$$ SELECT CASE lower(btrim(s)) WHEN 'true' THEN true WHEN 'false' THEN false WHEN '' THEN false
   ELSE tsql.cv_numeric(s) <> 0 END $$;
CREATE OR REPLACE FUNCTION tsql.cv_uuid(s text) RETURNS uuid LANGUAGE sql IMMUTABLE STRICT AS
$$ SELECT uuid_in(btrim(s)::cstring) $$;
-- uniqueidentifier to string is upper case in SQL Server
CREATE OR REPLACE FUNCTION tsql.uuid_text(u uuid) RETURNS text LANGUAGE sql IMMUTABLE STRICT AS
$$ SELECT upper(uuid_out(u)::text) $$;

DO $$
DECLARE r record;
BEGIN
  FOR r IN SELECT * FROM (VALUES
      ('text','int4','cv_int4'), ('varchar','int4','cv_int4'), ('text','int8','cv_int8'), ('varchar','int8','cv_int8'),
      ('text','int2','cv_int2'), ('varchar','int2','cv_int2'), ('text','numeric','cv_numeric'), ('varchar','numeric','cv_numeric'),
      ('text','float8','cv_float8'), ('varchar','float8','cv_float8'), ('text','timestamp','cv_timestamp'),
      ('varchar','timestamp','cv_timestamp'), ('text','date','cv_date'), ('varchar','date','cv_date'),
      ('text','bool','cv_bool'), ('varchar','bool','cv_bool'), ('text','uuid','cv_uuid'), ('varchar','uuid','cv_uuid')) v(src, dst, fn)
  LOOP
    EXECUTE format('DROP CAST IF EXISTS (%s AS %s)', r.src, r.dst);
    EXECUTE format('CREATE CAST (%s AS %s) WITH FUNCTION tsql.%s(text) AS ASSIGNMENT', r.src, r.dst, r.fn);
  END LOOP;
  DROP CAST IF EXISTS (uuid AS text);
  CREATE CAST (uuid AS text) WITH FUNCTION tsql.uuid_text(uuid) AS ASSIGNMENT;
  DROP CAST IF EXISTS (uuid AS varchar);
  CREATE CAST (uuid AS varchar) WITH FUNCTION tsql.uuid_text(uuid) AS ASSIGNMENT;

  -- comparisons between a string and a number/date/guid/bit convert the string, as SQL Server does
  FOR r IN SELECT * FROM (VALUES
      ('text','int4','tsql.cv_int4($1)','$2'), ('int4','text','$1','tsql.cv_int4($2)'),
      ('text','int8','tsql.cv_int8($1)','$2'), ('int8','text','$1','tsql.cv_int8($2)'),
      ('text','numeric','tsql.cv_numeric($1)','$2'), ('numeric','text','$1','tsql.cv_numeric($2)'),
      ('text','float8','tsql.cv_float8($1)','$2'), ('float8','text','$1','tsql.cv_float8($2)'),
      ('text','timestamp','tsql.cv_timestamp($1)','$2'), ('timestamp','text','$1','tsql.cv_timestamp($2)'),
      ('text','uuid','tsql.cv_uuid($1)','$2'), ('uuid','text','$1','tsql.cv_uuid($2)'),
      ('text','bool','tsql.cv_bool($1)','$2'), ('bool','text','$1','tsql.cv_bool($2)'),
      ('bool','int4','$1','($2 <> 0)'), ('int4','bool','($1 <> 0)','$2')) v(l, rt, le, re)
  LOOP
    DECLARE o record;
    BEGIN
      FOR o IN SELECT * FROM (VALUES ('=','eq'), ('<>','ne'), ('<','lt'), ('<=','le'), ('>','gt'), ('>=','ge')) x(op, nm)
      LOOP
        CONTINUE WHEN (r.l IN ('uuid','bool') OR r.rt IN ('uuid','bool')) AND o.op NOT IN ('=','<>');
        EXECUTE format('CREATE OR REPLACE FUNCTION tsql.%I(%s, %s) RETURNS bool LANGUAGE sql STABLE STRICT AS %L',
          'cmp_' || o.nm || '_' || r.l || '_' || r.rt, r.l, r.rt, 'SELECT ' || r.le || ' ' || o.op || ' ' || r.re);
        EXECUTE format('DROP OPERATOR IF EXISTS tsql.%s (%s, %s)', o.op, r.l, r.rt);
        EXECUTE format('CREATE OPERATOR tsql.%s (LEFTARG = %s, RIGHTARG = %s, FUNCTION = tsql.%I)',
          o.op, r.l, r.rt, 'cmp_' || o.nm || '_' || r.l || '_' || r.rt);
      END LOOP;
    END;
  END LOOP;

  -- '+' joins strings
  DROP OPERATOR IF EXISTS tsql.+ (text, text);
  CREATE OPERATOR tsql.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);
END $$;

-- bit columns take int values (INSERT ... VALUES (1), DEFAULT 0), as SQL Server allows
UPDATE pg_catalog.pg_cast SET castcontext = 'a'
 WHERE castsource = 'int4'::regtype AND casttarget = 'bool'::regtype AND castcontext = 'e';

-- ABS of a string converts it first
CREATE OR REPLACE FUNCTION tsql.abs(s text) RETURNS numeric LANGUAGE sql IMMUTABLE STRICT AS
$$ SELECT abs(tsql.cv_numeric(s)) $$;

-- CONVERT(<string type>, value, style) / CAST(value AS <string type>)
CREATE OR REPLACE FUNCTION tsql.style(v timestamp, st int) RETURNS text LANGUAGE sql STABLE AS
$$ SELECT CASE WHEN st IN (0, 100) OR st IS NULL THEN
     to_char(v, 'Mon ') || lpad(to_char(v, 'FMDD'), 2) || to_char(v, ' YYYY ') || lpad(to_char(v, 'FMHH12'), 2) || to_char(v, ':MIAM')
   ELSE to_char(v, CASE st
     WHEN 1 THEN 'MM/DD/YY' WHEN 101 THEN 'MM/DD/YYYY' WHEN 2 THEN 'YY.MM.DD' WHEN 102 THEN 'YYYY.MM.DD'
     WHEN 3 THEN 'DD/MM/YY' WHEN 103 THEN 'DD/MM/YYYY' WHEN 4 THEN 'DD.MM.YY' WHEN 104 THEN 'DD.MM.YYYY'
     WHEN 5 THEN 'DD-MM-YY' WHEN 105 THEN 'DD-MM-YYYY' WHEN 8 THEN 'HH24:MI:SS' WHEN 108 THEN 'HH24:MI:SS'
     WHEN 24 THEN 'HH24:MI:SS' WHEN 10 THEN 'MM-DD-YY' WHEN 110 THEN 'MM-DD-YYYY' WHEN 11 THEN 'YY/MM/DD'
     WHEN 111 THEN 'YYYY/MM/DD' WHEN 12 THEN 'YYMMDD' WHEN 112 THEN 'YYYYMMDD' WHEN 23 THEN 'YYYY-MM-DD'
     WHEN 20 THEN 'YYYY-MM-DD HH24:MI:SS' WHEN 120 THEN 'YYYY-MM-DD HH24:MI:SS'
     WHEN 126 THEN 'YYYY-MM-DD""T""HH24:MI:SS.MS' WHEN 127 THEN 'YYYY-MM-DD""T""HH24:MI:SS.MS'
     ELSE 'YYYY-MM-DD HH24:MI:SS.MS' END) END $$;
CREATE OR REPLACE FUNCTION tsql.style(v text, st int) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT v $$;
CREATE OR REPLACE FUNCTION tsql.style(v numeric, st int) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT v::text $$;
CREATE OR REPLACE FUNCTION tsql.style(v float8, st int) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT v::text $$;
CREATE OR REPLACE FUNCTION tsql.style(v uuid, st int) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT tsql.uuid_text(v) $$;
CREATE OR REPLACE FUNCTION tsql.style(v bool, st int) RETURNS text LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE WHEN v THEN '1' WHEN NOT v THEN '0' END $$;

-- TRY_CAST / TRY_CONVERT: the cast of the value's text, or NULL when it fails
CREATE OR REPLACE FUNCTION tsql.try_cast(v text, t anyelement) RETURNS anyelement LANGUAGE plpgsql STABLE AS $$
DECLARE r ALIAS FOR $0;
BEGIN
  EXECUTE format('SELECT CAST($1 AS %s)', pg_typeof(t)) INTO r USING v;
  RETURN r;
EXCEPTION WHEN others THEN
  RETURN NULL;
END $$;

-- OBJECT_ID('[db].[dbo].[T]'): the PostgreSQL oid, or NULL
DROP FUNCTION IF EXISTS tsql.object_id(text, text, text);   -- an earlier signature
CREATE OR REPLACE FUNCTION tsql.object_id(name text, cur_schema text) RETURNS bigint
LANGUAGE plpgsql STABLE AS $$
DECLARE p text[] := string_to_array(regexp_replace(name, '[][""]', '', 'g'), '.');
        n int := array_length(p, 1);
        t text := lower(p[n]);
        s text := CASE WHEN n >= 3 AND p[n - 2] <> '' THEN lower(p[n - 2]) ELSE cur_schema END;
BEGIN
  IF left(t, 1) = '#' OR s = 'tempdb' THEN
    RETURN to_regclass('pg_temp.' || quote_ident(t))::oid::bigint;
  END IF;
  RETURN to_regclass(quote_ident(s) || '.' || quote_ident(t))::oid::bigint;
END $$;
";
    }
}
