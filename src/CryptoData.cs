using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace EMVCheckKNew2018
{
    public class CryptoData
    {
        private static byte[] desKey = new byte[0x10];
        private static byte[] desIV = new byte[] { 0, 8, 0, 1, 0x80, 0, 0, 0 };
        private static readonly byte[] k1 = new byte[] { 0x00, 0x00, 0x00, 0x00 };
        private static byte[] k3 = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private static readonly byte[] k2 = new byte[] { 0x00, 0x00, 0x00, 0x00 };
        private static readonly byte[] k4 = new byte[] { 0x00, 0x00 };
        private static byte[] kkk = null;

        /// <summary>
        /// Mã hóa dữ liệu
        /// </summary>
        public static string EncryptString(string Data)
        {
            if (kkk == null)
            {
                throw new Exception("CryptoData : not found session key");
            }
            // The IV is fixed, so the same Data always yields the same hex.
            byte[] arr = EncryptTextToBytes(Data, kkk, new byte[] { 0x56, 0x43, 0, 0, 0, 0, 0, 0 });
            return EMVCheckKNew2018.Functions.ByteArrayToHexString(arr);
        }

        public static string DecryptString(string Data)
        {
            if (kkk == null)
            {
                throw new Exception("CryptoData : not found session key");
            }

            byte[] data = EMVCheckKNew2018.Functions.HexStringToByteArray(Data);

            // ReadLine returns only the first line, so text containing a line break comes back
            // truncated.
            return DecryptTextFromBytes(data, kkk, new byte[] { 0x56, 0x43, 0, 0, 0, 0, 0, 0 });
        }

        /// <summary>
        /// sinh khóa 3DES
        /// </summary>
        public static void Test1()
        {
            // Builds the 16-byte key in this order: reversed k1 at 0-3, k2 at 4-7, k3 at 8-13, k4
            // at 14-15.
            k3[2] = 0x00;
            Array.Copy(k3, 0, desKey, 8, k3.Length);
            // Reverses k1 in place, so a second Test1 call restores its original byte order.
            Array.Reverse(k1);
            Array.Copy(k1, 0, desKey, 0, k1.Length);
            Array.Copy(k2, 0, desKey, 4, k2.Length);
            Array.Copy(k4, 0, desKey, 14, k4.Length);
        }

        public static void Test2(int pos, byte[] arr)
        {
            // Throws if pos + arr.Length exceeds 16. It only affects kkk when called before
            // DeriveKey.
            Array.Copy(arr, 0, desKey, pos, arr.Length);
        }

        /// <summary>
        /// Phương thức mã hóa một bản tin
        /// </summary>
        public static byte[] EncryptTextToBytes(string Data, byte[] Key, byte[] IV)
        {
            byte[] encrypted = null;
            // Create a memory stream.
            MemoryStream ms = new MemoryStream();

            // Create a TripleDESCryptoServiceProvider object.
            TripleDESCryptoServiceProvider tdesProvider = new TripleDESCryptoServiceProvider();

            // Create a CryptoStream using the MemoryStream 
            // and the passed key and initialization vector (IV).
            CryptoStream encStream = new CryptoStream(ms,
               tdesProvider.CreateEncryptor(Key, IV),
               CryptoStreamMode.Write);

            // Create a StreamWriter using the CryptoStream.
            StreamWriter sw = new StreamWriter(encStream);
            try
            {
                //Put string into the MemoryStream.
                sw.WriteLine(Data);
            }
            catch (Exception err)
            {
                throw err;
            }
            finally
            {
                // Close the streams.
                sw.Close();
                // Closing the writer and then encStream flushes the final padded block. ms.ToArray
                // still works after Close.
                encStream.Close();
                ms.Close();
            }

            // Return the byte array.
            encrypted = ms.ToArray();
            return encrypted;
        }

        /// <summary>
        /// Giải mã bản tin
        /// </summary>
        public static string DecryptTextFromBytes(byte[] data, byte[] Key, byte[] IV)
        {
            // Create a memory stream to the passed buffer.
            MemoryStream ms = new MemoryStream(data);
            // Create a TripleDESCryptoServiceProvider object.
            TripleDESCryptoServiceProvider tdesProvider = new TripleDESCryptoServiceProvider();
            // Create a CryptoStream using the MemoryStream 
            // and the passed key and initialization vector (IV).
            CryptoStream ie = new CryptoStream(ms, tdesProvider.CreateDecryptor(Key, IV), CryptoStreamMode.Read);
            // Create a StreamReader using the CryptoStream.
            StreamReader sr = new StreamReader(ie);
            string ret = null;
            try
            {
                //Read the data out of the crypto stream.
                ret = sr.ReadLine();
            }
            catch (Exception err)
            {
                throw err;
            }
            finally
            {
                // Close the streams.
                sr.Close();
                ie.Close();
                ms.Close();
            }
            return ret;
        }
        /// <summary>
        /// Sinh khóa phiên làm việc giữa hai module
        /// </summary>
        public static void DeriveKey(string Data)
        {
            // Only the first call derives the key. Later calls with other Data change nothing.
            if (kkk == null)
            {
                CryptoData.Test1();
                // kkk becomes the 3DES key, so its length must be 16 or 24 bytes or
                // CreateEncryptor throws. WriteLine appends a newline and PKCS7 always pads, so 6
                // to 13 bytes of Data give 16.
                kkk = CryptoData.EncryptTextToBytes(Data, CryptoData.desKey, CryptoData.desIV);
            }
        }
    }
}
