// Stand-in for SystemCenter.Model.LSCVSAccount: the meter-data keys of a customer.
namespace SystemCenter.Model
{
    public class LSCVSAccount
    {
        public int CustomerID { get; set; }
        public string AccountID { get; set; }
        public string ChannelID { get; set; }
    }
}
