/*
 * Wraps a native CryptoSupport library for triple-DES encryption and decryption, a DES-based MAC
 * chain, plain and retail MACs, SHA-1, random bytes, DES key parity and raw RSA with a public or
 * private exponent. Each wrapper copies or allocates a managed buffer, pins it and any key arrays
 * with fixed, and passes raw pointers to the native routine, which works in place or writes into
 * that buffer. Symmetric keys travel as object and are cast to byte[]. RSA keys travel either as
 * raw arrays or as a KeyRSADescr that must be filled through SetKey first. Most wrappers return
 * null when an input length fails the checks or the native call returns non-zero.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using EMWCheckKNew2018;

namespace EMVCheckKNew2018
{
    /// <summary>
    /// Вспомогательные элементы и матоды для работы с Crypto Support
    /// </summary>
    public class CryptoPublic
    {
        /// <summary>
        /// Тип дескриптора ключа
        /// </summary>
        public enum KeyTypes : short
	    {
	        /// <summary>
	        /// Each member is a distinct single-bit value.
	        /// </summary>
	        DES1 = 0x01,
	        DES2 = 0x02,
	        DES3 = 0x04,
	        RsaPublic = 0x08,
	        RsaPrivate = 0x10,
        }


        /// <summary>
        /// Тип ключа
        /// </summary>
	    public enum KeyType
	    {
	        /// <summary>
	        /// DES
	        /// </summary>
	        Des = 0x01,
	        /// <summary>
	        /// Гост
	        /// </summary>
	        Gost = 0x02,
	    }

        /// <summary>
        /// RSA ключ
        /// </summary>
	    public class KeyRSADescr
	    {
	        /// <summary>
	        /// Len holds the modulus length in bytes as set by SetKey and stays 0 until SetKey
	        /// runs.
	        /// </summary>
	        public int Len = 0;
	        public string RID = "";
	        public string Index = "";
	        /// <summary>
	        /// PubExp defaults to 3 and is cast to uint when passed to the native public operation.
	        /// </summary>
	        public int PubExp = 3;
	        /// <summary>
	        /// Modulus is null until SetKey runs, and EncryptDataRSA and DecryptDataRSA read
	        /// Modulus.Length, so calling them before SetKey throws NullReferenceException.
	        /// </summary>
	        public byte[] Modulus;
	        /// <summary>
	        /// PrvExp stays null for a public-only key, and DecryptDataRSA returns null for such a
	        /// key.
	        /// </summary>
	        public byte[] PrvExp;
	        public string Name = "";

	        public KeyRSADescr(string Name)
	        {
	            this.Name = Name;
	        }

	        public int length()
	        {
	            return Len;
	        }

	        /// <summary>
	        /// Copies the first Len bytes of Modulus and, when given, of PrvExp into fresh arrays,
	        /// so later changes to the caller's arrays don't reach the key. Both inputs must be at
	        /// least Len bytes long or Array.Copy throws. A null PrvExp leaves any private exponent
	        /// stored earlier in place.
	        /// </summary>
	        public void SetKey(int Len, int PubExp, byte[] Modulus, byte[] PrvExp)
	        {
	            this.Len = Len;
	            this.PubExp = PubExp;
	            this.Modulus = new byte[Len];
	            Array.Copy(Modulus, 0, this.Modulus, 0, Len);
	            if (PrvExp != null)
	            {
	                this.PrvExp = new byte[Len];
	                Array.Copy(PrvExp, 0, this.PrvExp, 0, Len);
	            }
	        }
	        /// <summary>
	        /// Same as the overload above but with Len taken from Modulus.Length, so a 128-byte
	        /// modulus sets Len to 128. PrvExp, if given, must be at least that long.
	        /// </summary>
	        public void SetKey(int PubExp, byte[] Modulus, byte[] PrvExp)
	        {
	            this.Len = Modulus.Length;
	            this.PubExp = PubExp;
	            this.Modulus = new byte[Len];
	            Array.Copy(Modulus, 0, this.Modulus, 0, Len);
	            if (PrvExp != null)
	            {
	                this.PrvExp = new byte[Len];
	                Array.Copy(PrvExp, 0, this.PrvExp, 0, Len);
	            }
	        }
	    }

        /// <summary>
        /// Native entry points. The wrappers that check a result treat 0 as success. Encrypt is 1
        /// for encryption and 0 for decryption, and mode is 1 for CBC and 2 for ECB, as mapped in
        /// EncryptDataSymmetric.
        /// </summary>
        [DllImport("CryptoSupport.dll", SetLastError = true)]
        static unsafe extern int CS_GetRandom(byte* Random, int len);
        [DllImport("CryptoSupport.dll", SetLastError = true)]
        static unsafe extern int CS_SetOddParityBits(byte* key, int Len);
        [DllImport("CryptoSupport.dll", SetLastError = true)]
        static unsafe extern int CS_DesCrypt(byte* Data, int Len, byte* Key, int Encrypt, int mode, byte* IV);
        [DllImport("CryptoSupport.dll", SetLastError = true)]
        static unsafe extern int CS_TripleDesCrypt(byte* Data, int Len, byte* Key, int Encrypt, int mode, byte* IV);
        [DllImport("CryptoSupport.dll", SetLastError = true)]
        static unsafe extern int CS_TripleDes3Crypt(byte* Data, int Len, byte* Key, int Encrypt, int mode, byte* IV);
        [DllImport("CryptoSupport.dll", SetLastError = true)]
        static unsafe extern int CS_MAC(byte* MAC, byte* Data, int Len, byte* Key);
        [DllImport("CryptoSupport.dll", SetLastError = true)]
        static unsafe extern int CS_RetailMAC(byte* MAC, byte* Data, int Len, byte* Key);
        [DllImport("CryptoSupport.dll", SetLastError = true)]
        static unsafe extern byte* CS_MD5(byte* md5, byte* source, int len);
        [DllImport("CryptoSupport.dll", SetLastError = true)]
        static unsafe extern byte* CS_SHA1(byte* sha, byte* source, int len);
        [DllImport("CryptoSupport.dll", SetLastError = true)]
        static unsafe extern void CS_SHA1INIT(IntPtr context);
        [DllImport("CryptoSupport.dll", SetLastError = true)]
        static unsafe extern void CS_SHA1UPDATE(IntPtr context, byte* data, uint len);
        [DllImport("CryptoSupport.dll", SetLastError = true)]
        static unsafe extern void CS_SHA1FINAL(byte* sha1, IntPtr context);
        [DllImport("CryptoSupport.dll", SetLastError = true)]
        static unsafe extern byte CS_CRC8(byte* pcBlock, byte len);
        [DllImport("CryptoSupport.dll", SetLastError = true)]
        static unsafe extern ushort CS_CRC16(byte* pcBlock, ushort len);
        [DllImport("CryptoSupport.dll", SetLastError = true)]
        static unsafe extern uint CS_CRC32(uint crc, byte* buf, ushort len, byte crcStage);
        [DllImport("CryptoSupport.dll", SetLastError = true)]
        static unsafe extern int CS_RSAGenerate(byte* Public, byte* Private, ushort KeyBits, uint E);
        [DllImport("CryptoSupport.dll", SetLastError = true)]
        static unsafe extern int CS_RSAGenerateCRT(byte* Public, byte* P, byte* Q, byte* DP, byte* DQ, byte* U, ushort KeyBits, uint E);
        [DllImport("CryptoSupport.dll", SetLastError = true)]
        static unsafe extern int CS_RSAGenerateCRTnonCRT(byte* Public, byte* Private, byte* P, byte* Q, byte* DP, byte* DQ, byte* U, ushort KeyBits, uint E);
        [DllImport("CryptoSupport.dll", SetLastError = true)]
        static unsafe extern int CS_RSAPrivate(byte* Data, ushort BlockSize, byte* Private, byte* Public);
        [DllImport("CryptoSupport.dll", SetLastError = true)]
        static unsafe extern int CS_RSAPrivateCRT(byte* Data, ushort BlockSize, byte* P, byte* Q, byte* DP, byte* DQ, byte* U);
        [DllImport("CryptoSupport.dll", SetLastError = true)]
        static unsafe extern int CS_RSAPublic(byte* Data, ushort BlockSize, byte* Public, uint E);

        /// <summary>
        /// Установка у байта ключа значение бита четности
        /// </summary>
        /// <param name="data">Данные</param>
        public static unsafe void SetOddParityBits(byte[] data)
        {
            // Changes the bytes of data in place through the pinned pointer, and the native return
            // code is not inspected.
            fixed (byte* pdata = data) CS_SetOddParityBits(pdata, data.Length);
        }

        /// <summary>
        /// Возвращает неопределенное значение, в зависимости от значения, передаваемого в параметре блоком общей памяти
        /// </summary>
        /// <param name="length">Длина неопределенного значения</param>
        /// <returns>Неопределенное значение</returns>
        public static unsafe byte[] GetRandom(int length)
        {
            byte[] result = new byte[length];
            fixed (byte* pres = result)
            {
                // The native status is ignored, so the caller gets the buffer exactly as the
                // native call left it.
                CS_GetRandom(pres, length);
            }

            return result;
        }


        /// <summary>
        /// Симметричное шифрование/расшифрование
        /// </summary>
        /// <param name="keyObj">Ключ</param>
        /// <param name="data">Данные</param>
        /// <param name="mode">Режим</param>
        /// <param name="iv">Инициализирующий вектор</param>
        /// <returns>Результат</returns>
        /// <remarks>
        /// <para>
        /// Режимы : 
        /// mode = CipherMode.CBC - шифрование/расшифрование методом сцепления блоков
        /// mode = CipherMode.ECB - шифрование/расшифрование электронной кодовой книгой
        /// </para>
        /// </remarks>
        public static unsafe byte[] EncryptDataSymmetric(object keyObj, byte[] data, CipherMode mode, byte[] iv)
        {
            // Preconditions: keyObj must be a byte[] of exactly 16 bytes, and any other type makes
            // the cast throw InvalidCastException. data must be non-empty and a multiple of the
            // 8-byte block, and iv must be null or 8 bytes. Every other case returns null.
            if (data == null || keyObj == null || data.Length % 8 != 0 || ((byte[])keyObj).Length != 16 || data.Length == 0 || (iv != null && iv.Length != 8))
                return null;
            byte[] result = new byte[data.Length];
            // The native routine works in place, so the input is copied first and the caller's
            // data stays unchanged.
            Array.Copy(data, result, data.Length);
            // Pinning a null iv yields a null pointer, which is what the native call then
            // receives.
            fixed (byte* pres = result, pkeyObj = (byte[])keyObj, piv = iv)
            {
                // Encrypt flag 1. CipherMode.ECB maps to native mode 2, and every other
                // CipherMode, not only CBC, maps to 1.
                if (CS_TripleDesCrypt(pres, data.Length, pkeyObj, 1, mode == CipherMode.ECB ? 2 : 1, piv) != 0)
                    return null;

                return result;
            }
        }

        /// <summary>
        /// Produces an 8-byte value from data with a 16-byte key in three native steps. First, CBC
        /// single-DES encryption runs over the whole buffer. Then the last block is decrypted in
        /// ECB under the second key half and encrypted again in ECB under the first half. Only
        /// those final 8 bytes are returned, not the ciphertext. Input checks and null returns
        /// match EncryptDataSymmetric.
        /// </summary>
        public static unsafe byte[] EncryptDataSymmetric18(object keyObj, byte[] data, byte[] iv)
        {
            if (data == null || keyObj == null || data.Length % 8 != 0 || ((byte[])keyObj).Length != 16 || data.Length == 0 || (iv != null && iv.Length != 8))
                return null;
            byte[] result = new byte[data.Length];
            Array.Copy(data, result, data.Length);

            fixed (byte* pres = result, pkeyObj = (byte[])keyObj, piv = iv)
            {
                // Mode 1 is CBC, so after this call the last block of result depends on every
                // input block.
                if (CS_DesCrypt(pres, data.Length, pkeyObj, 1, 1, piv) != 0)
                    return null;
                // &pkeyObj[8] points at the second 8-byte half of the key. Decrypt flag 0 with ECB
                // mode 2 touches only the last block.
                if (CS_DesCrypt(&pres[data.Length - 8], 8, &pkeyObj[8], 0, 2, piv) != 0)
                    return null;
                // Re-encrypts that block under the key pointer starting at the first half, giving
                // the value copied out below.
                if (CS_DesCrypt(&pres[data.Length - 8], 8, pkeyObj, 1, 2, piv) != 0)
                    return null;

                byte[] mac = new byte[8];
                Array.Copy(result, result.Length - 8, mac, 0, 8);
                return mac;

            }
        }

        /// <summary>
        /// Mirror of EncryptDataSymmetric with the native Encrypt flag set to 0. It has the same
        /// preconditions and mode mapping, returns a decrypted copy and leaves data unchanged.
        /// </summary>
        public static unsafe byte[] DecryptDataSymmetric(object keyObj, byte[] data, CipherMode mode, byte[] iv)
        {
            if (data == null || keyObj == null || data.Length % 8 != 0 || ((byte[])keyObj).Length != 16 || data.Length == 0 || (iv != null && iv.Length != 8))
                return null;
            byte[] result = new byte[data.Length];
            Array.Copy(data, result, data.Length);
            fixed (byte* pres = result, pkeyObj = (byte[])keyObj, piv = iv)
            {
                if (CS_TripleDesCrypt(pres, data.Length, pkeyObj, 0, mode == CipherMode.ECB ? 2 : 1, piv) != 0)
                    return null;

                return result;
            }
        }

        /// <summary>
        /// Контрольная сумма
        /// </summary>
        /// <param name="data">Данные</param>
        /// <returns>Контрольная сумма</returns>
        public static unsafe byte[] GetSha1(byte[] data)
        {
            // Unlike most wrappers here, a null input throws instead of returning null.
            if (data == null) 
                throw new Exception("GetSha1 : data not found");
            // A SHA-1 digest is 20 bytes, so the output buffer is sized for that. The native
            // return value is not checked.
            byte[] result = new byte[20];
            fixed (byte*  presult = result, pdata = data)
            {
                CS_SHA1(presult, pdata, data.Length);
            }
            return result;
        }

        /// <summary>
        /// Plain MAC over data with an 8-byte key. data must be non-empty and a multiple of 8
        /// bytes, or null is returned. The result is returned only when the native call reports 0.
        /// </summary>
        public static unsafe byte[] GetMac(object keyObj, byte[] data)
        {
            if (data == null || keyObj == null)
                return null;
            byte[] result = new byte[8];
            if (data.Length % 8 != 0 || ((byte[])keyObj).Length != 8 || data.Length == 0)
                return null;
            fixed (byte * presult = result, pdata = data, pkeyObj = (byte[])keyObj)
            {
                if (CS_MAC(presult, pdata, data.Length, pkeyObj) != 0)
                    return null;
                return result;
            }
        }

        /// <summary>
        /// Same contract as GetMac, but with a 16-byte key and the native retail MAC routine.
        /// </summary>
        public static unsafe byte[] GetRetailMac(object keyObj, byte[] data)
        {
            if (data == null || keyObj == null)
                return null;
            byte[] result = new byte[8];
            if (data.Length % 8 != 0 || ((byte[])keyObj).Length != 16 || data.Length == 0)
                return null;
            fixed (byte * presult = result, pdata = data, pkeyObj = (byte[])keyObj)
            {
                if (CS_RetailMAC(presult, pdata, data.Length, pkeyObj) != 0)
                    return null;
                return result;
            }
        }

        /// <summary>
        /// Получить диверсифицированный симметричный ключ
        /// </summary>
        /// <param name="keyObjMaster">Мастер ключ</param>
        /// <param name="keyObjTemp">Диверсифицированный ключ</param>
        /// <param name="diversificationData">Данные</param>
        /// <param name="diversificationMode">Режим шифрования</param>
        /// <param name="iv">Инициализирующий вектор</param>
        public static void DeriveSymmetricKey(object keyObjMaster, ref object keyObjTemp, byte[] diversificationData, CipherMode diversificationMode, byte[] iv)
        {
            // A null key or null data throws here. Any input that EncryptDataSymmetric rejects
            // leaves keyObjTemp set to null instead of throwing.
            if (keyObjMaster == null)
                throw new Exception("DeriveSymmetricKey : key not found");
            if (diversificationData == null)
                throw new Exception("DeriveSymmetricKey : data not found");
            // The derived key is the triple-DES encryption of diversificationData under the master
            // key. A 16-byte input yields a 16-byte key, and an 8-byte input yields 8 bytes.
            keyObjTemp = EncryptDataSymmetric(keyObjMaster, diversificationData, diversificationMode, iv);
        }

        /// <summary>
        /// Raw RSA public operation through a KeyRSADescr. The object must be of that type, or null
        /// is returned. data must be exactly as long as the key's modulus, for example 128 bytes
        /// for a 128-byte modulus. The copy is transformed in place and returned only on a 0
        /// status.
        /// </summary>
        public static unsafe byte[] EncryptDataRSA(object keyObjPublic, byte[] data)
        {
            if (keyObjPublic == null || !(keyObjPublic is KeyRSADescr))
                return null;
            if (data == null)
                return null;
            KeyRSADescr key = (keyObjPublic as KeyRSADescr);
            byte[] result;
            if (data.Length != key.Modulus.Length)
                return null;
            result = new byte[data.Length];
            Array.Copy(data, result, data.Length);
            fixed (byte* pres = result, pkeyObj = key.Modulus)
            {
                if (CS_RSAPublic(pres, (ushort)result.Length, pkeyObj, (uint)key.PubExp) == 0)
                    return result;
            }
            return null;
        }

        /// <summary>
        /// RSA шифрование
        /// </summary>
        /// <param name="data">Данные</param>
        /// <param name="modulus">Модуль</param>
        /// <param name="PubExp">Публичная экспонента</param>
        /// <returns>Результат</returns>
        public static unsafe byte[] EncryptRSAPublic(byte[] data, byte[] modulus, uint PubExp)
        {
            // A null modulus or null data throws, but a length mismatch between data and modulus
            // returns null. The block size passed to the native call is data's length.
            if (modulus == null)
                throw new Exception("EncryptDataRSA : key not found");
            if (data == null)
                throw new Exception("EncryptDataRSA : data not found");
            if (data.Length != modulus.Length)
                return null;
            byte[] result = new byte[data.Length];
            Array.Copy(data, result, data.Length);

            fixed (byte* pres = result, pmodulus = modulus)
            {
                if (CS_RSAPublic(pres, (ushort)result.Length, pmodulus, PubExp) == 0)
                    return result;
            }
            return null;
        }

        /// <summary>
        /// RSA расшифрование
        /// </summary>
        /// <param name="data">Данные</param>
        /// <param name="key">Частный ключ</param>
        /// <param name="modulus">Модуль</param>
        /// <returns>Результат</returns>
        public static unsafe byte[] DecryptRSAPublic(byte[] data, byte[] key, byte[] modulus)
        {
            // Raw RSA private operation with separate exponent and modulus arrays. The length
            // check compares data with the private exponent, not the modulus, so both arrays are
            // expected to share one length.
            if (modulus == null)
                throw new Exception("EncryptDataRSA : key not found");
            if (key == null)
                throw new Exception("EncryptDataRSA : key not found");
            if (data == null)
                throw new Exception("EncryptDataRSA : data not found");
            if (data.Length != key.Length)
                return null;
            byte[] result = new byte[data.Length];
            Array.Copy(data, result, data.Length);

            fixed (byte* pres = result, pKey = key, pModulus = modulus)
            {
                // The exponent goes first and the modulus second, the same order DecryptDataRSA
                // uses with a KeyRSADescr.
                if (CS_RSAPrivate(pres, (ushort)result.Length, pKey, pModulus) == 0)
                    return result;
            }
            return null;
        }


        /// <summary>
        /// KeyRSADescr form of the private operation. It returns null when the object has another
        /// type, when data's length differs from the modulus, or when SetKey stored no private
        /// exponent.
        /// </summary>
        public static unsafe byte[] DecryptDataRSA(object keyObjPrivate, byte[] data)
        {
            if (keyObjPrivate == null || !(keyObjPrivate is KeyRSADescr))
                return null;
            if (data == null)
                return null;
            KeyRSADescr key = (keyObjPrivate as KeyRSADescr);
            byte[] result;
            if (data.Length != key.Modulus.Length || key.PrvExp == null)
                return null;
            result = new byte[data.Length];
            Array.Copy(data, result, data.Length);
            fixed (byte* pres = result, pkeyObj = key.PrvExp)
            {
                // Both key arrays stay pinned for the whole native call.
                fixed (byte* pkeyMod = key.Modulus)
                {
                    if (CS_RSAPrivate(pres, (ushort)result.Length, pkeyObj, pkeyMod) == 0)
                        return result;

                }
            }
            return null;
        }
    }
}
