// Stand-in for the Sentinel HASP licence key API (the dongle and its driver cannot be had here).
// There is no key on this machine: every login answers "key not found", whatever the vendor code.
namespace EMVCheckKNew2018
{
    public enum HaspStatus { StatusOk = 0, HaspNotFound = 7 }

    public class Hasp
    {
        public HaspStatus Login(string vendorCode)
        {
            return HaspStatus.HaspNotFound;
        }
    }
}
