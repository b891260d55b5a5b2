/*
 * Adds one static string field, vendorCode, to the main form class, shared across all its
 * instances.
 */
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Runtime.Serialization.Formatters.Soap;
using System.ServiceProcess;
using System.Management;

namespace EMVCheckKNew2018
{
    public partial class EMVCheckMainForm : Form
    {
        private static string vendorCode = "";
    }
}
