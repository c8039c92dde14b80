using System;
using System.Diagnostics;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Web.Http;
using GSF.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LSCVSReport.Tests
{
    /// <summary>
    /// Serves the openXDA stand-in as the start does, for all the tests.
    /// </summary>
    public class ApiFixture : IDisposable
    {
        /// <summary>
        /// Four levels above the build output; schema files and the server's folder are found
        /// relative to it.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

        private readonly Process m_openXDA;

        public ApiFixture()
        {
            // Makes relative paths, such as the "data" folder ApiTest creates and clears, resolve
            // in the build output.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // Started without a shell so the Process is python itself and Kill in Dispose stops
            // the server.
            m_openXDA = Process.Start(new ProcessStartInfo("python3", "-m http.server 8988 --bind 127.0.0.1 --directory " + Path.Combine(Root, "stubs/openXDA/server")) { UseShellExecute = false, RedirectStandardError = true });
        }

        public void Dispose()
        {
            // The stand-in exits at once when a running start already serves the port.
            if (!m_openXDA.HasExited)
                m_openXDA.Kill();
        }
    }

    /// <summary>
    /// xUnit gives all classes in the "Api" collection one shared ApiFixture and runs their tests
    /// one after another. The recreated database files and MAX(ID) lookups depend on that.
    /// </summary>
    [CollectionDefinition("Api")]
    public class ApiCollection : ICollectionFixture<ApiFixture>
    {
    }

    /// <summary>
    /// Makes new databases from the shipped schema files for each test, and sends requests through
    /// the program's configuration on an in-process HttpServer.
    /// </summary>
    [Collection("Api")]
    public abstract class ApiTest : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own server.
        /// </summary>
        private readonly HttpServer m_server = new HttpServer(Program.CreateConfiguration());

        protected ApiTest()
        {
            // Made first because File.Delete throws when the folder is missing, though not when
            // only the file is.
            Directory.CreateDirectory("data");
            CreateDatabase("systemSettings", "stubs/Database/systemSettings.sql", "src/Schema.sql");
            CreateDatabase("itoaDB", "stubs/Database/itoaDB.sql");
            CreateDatabase("pqData", "stubs/Database/pqData.sql");
        }

        public void Dispose()
        {
            m_server.Dispose();
        }

        private static void CreateDatabase(string settingsCategory, params string[] schemaFiles)
        {
            // A new file per test means empty tables, so identity IDs start again.
            File.Delete($"data/{settingsCategory}.db");

            using (AdoDataConnection connection = new AdoDataConnection(settingsCategory))
            {
                // Files run in the given order, each sent whole as one command; systemSettings
                // gets src/Schema.sql after its stubs schema.
                foreach (string schemaFile in schemaFiles)
                    connection.ExecuteNonQuery(File.ReadAllText(Path.Combine(ApiFixture.Root, schemaFile)));
            }
        }

        /// <summary>
        /// Sends the body as JSON, with the Basic credentials of the user, whose password is its name.
        /// </summary>
        protected HttpResponseMessage Send(string method, string path, object body = null, string user = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), "http://localhost/api/LSCVS/" + path);

            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

            if (user != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + user)));

            // With false, disposing the invoker leaves m_server usable; Dispose frees the server.
            // The response is returned undisposed.
            using (HttpMessageInvoker invoker = new HttpMessageInvoker(m_server, false))
                return invoker.SendAsync(request, CancellationToken.None).Result;
        }

        protected static JToken Read(HttpResponseMessage response)
        {
            // Checked before parsing, so a failed request fails on its status and not on its body.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JToken.Parse(response.Content.ReadAsStringAsync().Result);
        }

        protected static DataTable Query(string sql, params object[] args)
        {
            // Always systemSettings, where the LSCVS tables are; Execute takes the category.
            using (AdoDataConnection connection = new AdoDataConnection("systemSettings"))
                return connection.RetrieveData(sql, args);
        }

        protected static void Execute(string settingsCategory, string sql, params object[] args)
        {
            using (AdoDataConnection connection = new AdoDataConnection(settingsCategory))
                connection.ExecuteNonQuery(sql, args);
        }

        protected static object Filter(string fieldName, string op, string searchText)
        {
            // One entry of the Searches list that Records/Search reads.
            return new { FieldName = fieldName, Operator = op, SearchText = searchText };
        }
    }
}
