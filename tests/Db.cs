/*
 * Gives the tests one shared PostgreSQL database and a way to call the business APIs on it. Init
 * builds produce_test once per process: it runs the scripts from stubs/sql, then
 * src/sql/schema.sql, then the style seed, and only then sets ApiHost.ConnectionString. Sql, Row
 * and Call each run Init first, so any of them may be the first call of a run. Call always acts as
 * the fixed Session user.
 */
using System;
using System.IO;
using System.Linq;
using BRARINO.Produce.Example;
using Cloud.Public;
using Cloud.Public.Entity;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace BRARINO.Produce.Tests
{
    /// <summary>A fresh database for the run (produce_test), made from stubs/sql and src/sql/schema.sql; calls go through ApiHost.</summary>
    public static class Db
    {
        /// <summary>
        /// Lets tests that run in parallel build the database only once; ready is read and set only
        /// inside this lock.
        /// </summary>
        static readonly object gate = new object();
        static bool ready;

        /// <summary>Two styles (S1, S2), two colours (R, B) and two sizes (M, L): the SKU ids are style + colour + size.</summary>
        const string Styles = @"SET search_path = dbo;
INSERT INTO b_style(id, styleid, s_name, j_cost, j_price) VALUES ('S1', 'ST001', '衬衫', 40, 100), ('S2', 'ST002', '长裤', 30, 80);
INSERT INTO b_color(id, colorid, c_name) VALUES ('R', '01', '红'), ('B', '02', '蓝');
INSERT INTO b_size(id, sizeid, size_order) VALUES ('M', 'M', 1), ('L', 'L', 2);
INSERT INTO b_clothing(id, style_id, color_id, size_id) SELECT CONCAT(s.id, c.id, z.id), s.id, c.id, z.id FROM b_style s, b_color c, b_size z;";

        public static void Init()
        {
            lock (gate)
            {
                if (ready)
                {
                    return;
                }
                // The port comes from PRODUCE_DB_PORT, else 55432; the string ends in Database= so
                // that either database name can be appended to it.
                var port = Environment.GetEnvironmentVariable("PRODUCE_DB_PORT") ?? "55432";
                var server = $"Host=127.0.0.1;Port={port};Username=postgres;Pooling=false;Database=";
                using (var conn = new NpgsqlConnection(server + "postgres"))
                {
                    conn.Open();
                    // FORCE drops the database even while other sessions hold it, so each run
                    // starts from an empty produce_test.
                    new NpgsqlCommand("DROP DATABASE IF EXISTS produce_test WITH (FORCE)", conn).ExecuteNonQuery();
                    new NpgsqlCommand("CREATE DATABASE produce_test", conn).ExecuteNonQuery();
                }
                var root = AppContext.BaseDirectory;
                // Walks up from the test binaries' folder to the first ancestor that holds
                // src/sql/schema.sql; stubs/sql is read under that same root.
                while (!File.Exists(Path.Combine(root, "src", "sql", "schema.sql")))
                {
                    root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
                }
                using (var conn = new NpgsqlConnection(server + "produce_test"))
                {
                    conn.Open();
                    foreach (var file in Directory.GetFiles(Path.Combine(root, "stubs", "sql"), "*.sql"))
                    {
                        new NpgsqlCommand(File.ReadAllText(file), conn).ExecuteNonQuery();
                    }
                    new NpgsqlCommand(File.ReadAllText(Path.Combine(root, "src", "sql", "schema.sql")), conn).ExecuteNonQuery();
                    // Two styles, two colours and two sizes cross into eight SKUs named style +
                    // colour + size, e.g. S1 + R + M = S1RM.
                    new NpgsqlCommand(Styles, conn).ExecuteNonQuery();
                }
                // ready is set last, so an Init that throws is retried by the next call.
                ApiHost.ConnectionString = server + "produce_test;Search Path=dbo";
                ready = true;
            }
        }

        public static void Sql(string sql, object param = null)
        {
            Init();
            using (var db = new DbBase(ApiHost.ConnectionString))
            {
                db.Execute(sql, param);
            }
        }

        public static DbObject Row(string sql, object param = null)
        {
            Init();
            using (var db = new DbBase(ApiHost.ConnectionString))
            {
                return db.QueryItem(sql, param);
            }
        }

        public static DbObject Session()
        {
            return JsonHelper.JsonToDbObject(@"{""user_id"":""u001"",""user_name"":""admin"",""merchant_id"":""m001"",""depot_id"":""d001"",""menu_id"":""1001"",""byViewcost"":true,""byViewpirce"":true}");
        }

        /// <summary>sub.save of a style line (prices x 100, s 90, j 100, cost 40) with its size lines.</summary>
        public static void SaveSub(string api, string code, string line, string style, params (string sku, int nums)[] subs)
        {
            // boxid is L0000 plus the line id's last character, e.g. ZSL1 gives L00001; the style
            // line's own nums is 0, so the pieces come from the size lines.
            var data_style = new { id = line, boxid = "L0000" + line[line.Length - 1], style_id = style, x_price = 100, discount = 1, s_price = 90, nums = 0, j_price = 100, j_cost = 40, comment = "" };
            var data_sub = new JArray(subs.Select(s => new JObject { ["clothing_id"] = s.sku, ["nums"] = s.nums }));
            Call(api, new { code, data_style = JObject.FromObject(data_style).ToString(), data_sub = data_sub.ToString() });
        }

        /// <summary>Calls the API and returns its JSON; <paramref name="ok"/> is what the call must report.</summary>
        public static JObject Call(string api, object param, string body = null, bool ok = true)
        {
            Init();
            // With ok false the call must fail, and on a mismatch the raw output becomes the
            // assertion message. The output is parsed either way, so refusals can be checked for
            // Code and MessageInfo.
            var success = ApiHost.Call(api, JObject.FromObject(param).ToString(), body, Session(), out var output);
            Assert.True(success == ok, output);
            return JObject.Parse(output);
        }
    }
}
