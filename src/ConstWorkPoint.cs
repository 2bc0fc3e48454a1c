/*
 * Declares three public string constants, WorkPoint, Muser and Musername, for other code to share.
 */
namespace BrilaTro.FromERP.YS
{
    public class ConstWorkPoint
    {
        public const string WorkPoint = "6000";
        public const string Muser = "job";
        public const string Musername = "job";
        public ConstWorkPoint()
        {
        }
    }
}
