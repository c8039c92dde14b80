// Stand-in for openXDA.Model.Setting, a row of openXDA's Setting table (here the SEBrowser and
// OpenSEE URLs).
namespace openXDA.Model
{
    public class Setting
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Scope { get; set; }
        public string Value { get; set; }
    }
}
