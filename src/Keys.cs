/*
 * Holds three key and exponent string pairs, all null until set. Each setter stores a key together
 * with its paired exponent. Each getter returns the key and passes the paired exponent out through
 * its out parameter, so both halves always come from the same pair.
 */
namespace EMVCheckKNew2018
{
    public class Keys
    {
        private string keyISS;
        private string expISS;
        private string keyICC;
        private string expICC;
        private string kPinICC;
        private string ePinICC;
        /// <summary>
        /// Sets every field to null explicitly, so any getter called before its setter returns null
        /// for both the key and the exponent.
        /// </summary>
        public Keys()
        {
            keyICC = null;
            expICC = null;
            keyISS = null;
            expISS = null;
            kPinICC = null;
            ePinICC = null;
        }

        /// <summary>
        /// Overwrites both values of the pair on each call, so a later call fully replaces the
        /// earlier one.
        /// </summary>
        public void setIssKey(string keyISS, string exp)
        {
            expISS = exp;
            this.keyISS = keyISS;
        }
        public void setIccKey(string keyICC, string exp)
        {
            expICC = exp;
            this.keyICC = keyICC;
        }
        public void setPinIcc(string kPinICC, string exp)
        {
            ePinICC = exp;
            this.kPinICC = kPinICC;
        }
        public string getPinIcc(out string exp)
        {
            exp = ePinICC;
            return kPinICC;
        }
        public string getIssKey(out string exp)
        {
            exp = expISS;
            return keyISS;
        }
        public string getIccKey(out string exp)
        {
            exp = expICC;
            return keyICC;
        }
    }
}
