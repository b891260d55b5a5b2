/*
 * Registers a Windows service named EMVCheck that runs as LocalSystem and starts automatically,
 * and on commit records the install moment in LogsLaunch.txt beside the installed assembly. The
 * timestamp is padded by addF, encrypted with deaK in CBC mode and hex-encoded before being
 * appended.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Windows.Forms;
using EMVCheckKNew2018;
using EMWCheckKNew2018;

namespace EmbossArmService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        /// <summary>
        /// Hex key parsed at commit; an odd digit count makes the parse throw, so the unencrypted
        /// timestamp gets logged instead.
        /// </summary>
        private string deaK = "<KEY_HEX_PLACEHOLDER>";

        public ProjectInstaller()
        {
            InitializeComponent();
            MessageBox.Show("Для правильной работы, устанавливайте программу только для текущего пользователя!", "Внимание!");
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
        }

        // Override the 'Commit' method.
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
            string assemblePath = Context.Parameters["assemblyPath"];
            string newData = DateTime.Now.ToString();
            // If any step here throws, newData keeps the plain timestamp and is still appended
            // below.
            try
            {
                newData = Functions.ByteArrayToHexString(CryptoPublic.EncryptDataSymmetric(Functions.HexStringToByteArray(deaK), System.Text.Encoding.UTF8.GetBytes(addF(newData)), CipherMode.CBC, null));
            }
            catch
            {
                MessageBox.Show($"Ошибка при записи даты в файл логов");
            }
            // The file is only appended to, never created; when it is missing nothing is written.
            if (File.Exists(Path.GetDirectoryName(assemblePath) + "\\LogsLaunch.txt"))
                File.AppendAllText(Path.GetDirectoryName(assemblePath) + "\\LogsLaunch.txt", newData);
            else
            {
                MessageBox.Show("Не найден файл LogsLaunch.txt");
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
        }

        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
        }
        /// <summary>
        /// Appends 'F' until the length is a multiple of 8, so ASCII text fills whole 8-byte
        /// blocks; a 19-character string gains five, reaching 24.
        /// </summary>
        private string addF(string str)
        {
            string result = str;
            while (result.Length%8 != 0) result += "F";
            return result;
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            serviceProcessInstaller1 = new ServiceProcessInstaller();
            serviceInstaller1 = new ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            serviceInstaller1.ServiceName = "EMVCheck";
            serviceInstaller1.StartType = ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            Installers.AddRange(new Installer[] {
            serviceInstaller1,
            serviceProcessInstaller1});
        }

        #endregion
    }
}
