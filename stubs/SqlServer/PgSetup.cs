// SQL Server stand-in, T-SQL side: the PostgreSQL objects that the translated SQL relies on.
// They live in schema "tsql" (on every session's search_path) plus a few casts, which PostgreSQL
// keeps per database. Installed once per PostgreSQL database, guarded by a version comment on the
// schema and an advisory lock, so several stand-in processes can start at once.
using Npgsql;

namespace SqlServerStandIn
{
    static class PgSetup
    {
        const string Version = "sqlserver-standin 5";
        static volatile bool done;

        public static void Ensure(NpgsqlConnection conn)
        {
            if (done) return;
            using (var tx = conn.BeginTransaction())
            {
                using (var lk = new NpgsqlCommand("SELECT pg_advisory_xact_lock(7311001)", conn, tx)) lk.ExecuteNonQuery();
                object mark;
                using (var q = new NpgsqlCommand(
                    "SELECT obj_description(oid, 'pg_namespace') FROM pg_namespace WHERE nspname = 'tsql'", conn, tx))
                    mark = q.ExecuteScalar();
                if (mark as string != Version)
                {
                    // In the script, tsql.style formats only styles 23 and 24 and gives NULL for
                    // any other style number, whereas SQL Server's CONVERT formats many more
                    // styles.
                    using (var c = new NpgsqlCommand(Script, conn, tx)) c.ExecuteNonQuery();
                    using (var c = new NpgsqlCommand("COMMENT ON SCHEMA tsql IS '" + Version + "'", conn, tx)) c.ExecuteNonQuery();
                }
                tx.Commit();
            }
            done = true;
        }

        // Conversions follow SQL Server's string rules: '' becomes 0 for int/bigint/float and bit,
        // 1900-01-01 for datetime; a string that is not a number is an error (as is '' for decimal). They
        // use the types' input functions, so they never call themselves through the casts defined with them.
        const string Script = @"
CREATE SCHEMA IF NOT EXISTS tsql;

CREATE OR REPLACE FUNCTION tsql.cv_int4(s text) RETURNS int4 LANGUAGE sql IMMUTABLE STRICT AS
$$ SELECT CASE WHEN btrim(s) = '' THEN 0 ELSE int4in(btrim(s)::cstring) END $$;
CREATE OR REPLACE FUNCTION tsql.cv_int8(s text) RETURNS int8 LANGUAGE sql IMMUTABLE STRICT AS
$$ SELECT CASE WHEN btrim(s) = '' THEN 0 ELSE int8in(btrim(s)::cstring) END $$;
CREATE OR REPLACE FUNCTION tsql.cv_numeric(s text) RETURNS numeric LANGUAGE sql IMMUTABLE STRICT AS
$$ SELECT numeric_in(btrim(s)::cstring, 0, -1) $$;
CREATE OR REPLACE FUNCTION tsql.cv_float8(s text) RETURNS float8 LANGUAGE sql IMMUTABLE STRICT AS
$$ SELECT CASE WHEN btrim(s) = '' THEN 0 ELSE float8in(btrim(s)::cstring) END $$;
CREATE OR REPLACE FUNCTION tsql.cv_timestamp(s text) RETURNS timestamp LANGUAGE sql STABLE STRICT AS
$$ SELECT CASE WHEN btrim(s) = '' THEN timestamp '1900-01-01' ELSE timestamp_in(btrim(s)::cstring, 0, -1) END $$;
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
      ('text','numeric','cv_numeric'), ('varchar','numeric','cv_numeric'), ('text','float8','cv_float8'),
      ('varchar','float8','cv_float8'), ('text','timestamp','cv_timestamp'), ('varchar','timestamp','cv_timestamp'),
      ('text','bool','cv_bool'), ('varchar','bool','cv_bool'), ('text','uuid','cv_uuid'), ('varchar','uuid','cv_uuid')) v(src, dst, fn)
  LOOP
    EXECUTE format('DROP CAST IF EXISTS (%s AS %s)', r.src, r.dst);
    EXECUTE format('CREATE CAST (%s AS %s) WITH FUNCTION tsql.%s(text) AS ASSIGNMENT', r.src, r.dst, r.fn);
  END LOOP;
  -- NEWID() into nvarchar columns
  DROP CAST IF EXISTS (uuid AS text);
  CREATE CAST (uuid AS text) WITH FUNCTION tsql.uuid_text(uuid) AS ASSIGNMENT;
  DROP CAST IF EXISTS (uuid AS varchar);
  CREATE CAST (uuid AS varchar) WITH FUNCTION tsql.uuid_text(uuid) AS ASSIGNMENT;

  -- comparisons between a string and a number/datetime convert the string, as SQL Server does
  FOR r IN SELECT * FROM (VALUES
      ('text','int4','tsql.cv_int4($1)','$2'), ('int4','text','$1','tsql.cv_int4($2)'),
      ('text','int8','tsql.cv_int8($1)','$2'), ('int8','text','$1','tsql.cv_int8($2)'),
      ('text','numeric','tsql.cv_numeric($1)','$2'), ('numeric','text','$1','tsql.cv_numeric($2)'),
      ('text','float8','tsql.cv_float8($1)','$2'), ('float8','text','$1','tsql.cv_float8($2)'),
      ('text','timestamp','tsql.cv_timestamp($1)','$2'), ('timestamp','text','$1','tsql.cv_timestamp($2)')) v(l, rt, le, re)
  LOOP
    DECLARE o record;
    BEGIN
      FOR o IN SELECT * FROM (VALUES ('=','eq'), ('<>','ne'), ('<','lt'), ('<=','le'), ('>','gt'), ('>=','ge')) x(op, nm)
      LOOP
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

-- CONVERT(varchar(10), <datetime>, 23 or 24) / CAST('' AS nvarchar(500)), the jobs' casts to strings
CREATE OR REPLACE FUNCTION tsql.style(v timestamp, st int) RETURNS text LANGUAGE sql STABLE AS
$$ SELECT to_char(v, CASE st WHEN 23 THEN 'YYYY-MM-DD' WHEN 24 THEN 'HH24:MI:SS' END) $$;
CREATE OR REPLACE FUNCTION tsql.style(v text, st int) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT v $$;

-- TRY_CAST: the cast of the value's text, or NULL when it fails
CREATE OR REPLACE FUNCTION tsql.try_cast(v text, t anyelement) RETURNS anyelement LANGUAGE plpgsql STABLE AS $$
DECLARE r ALIAS FOR $0;
BEGIN
  EXECUTE format('SELECT CAST($1 AS %s)', pg_typeof(t)) INTO r USING v;
  RETURN r;
EXCEPTION WHEN others THEN
  RETURN NULL;
END $$;
";
    }
}
