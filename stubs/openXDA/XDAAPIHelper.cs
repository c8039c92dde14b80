// Stand-in for openXDA.APIAuthentication.XDAAPIHelper: HTTP GETs against the openXDA web API at
// the URL of the config file's "openXDA" setting, the JSON read with Newtonsoft.
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace openXDA.APIAuthentication
{
    public static class XDAAPIHelper
    {
        public static async Task<IEnumerable<T>> GetAll<T>(string path)
        {
            return JsonConvert.DeserializeObject<List<T>>(await Get(path));
        }

        /// <summary>
        /// Gets openXDA's time zone, as an IANA id or as a Windows id.
        /// </summary>
        public static async Task<string> GetTimeZone(bool ianaID)
        {
            return JsonConvert.DeserializeObject<string>(await Get(ianaID ? "api/TimeZone/IANA" : "api/TimeZone/Windows"));
        }

        private static async Task<string> Get(string path)
        {
            using (HttpClient client = new HttpClient())
            {
                HttpResponseMessage response = await client.GetAsync(ConfigurationManager.AppSettings["openXDA"] + path);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }
    }
}
