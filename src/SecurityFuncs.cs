/*
 * Creates and checks licence keys tied to a device serial number and a machine ID. A key has two
 * parts: the expiry date, encrypted with DES under the last eight characters of the serial, and an
 * MD5 hex digest of the serial, machine ID and date. CheckLicenseKey decrypts the date, recomputes
 * the digest, compares it with the stored one and then compares the date with today. SaveLicense
 * runs that check before writing the key to a per-serial file under the application-data folder.
 * CheckLicense reads that file back, checks it again and reports the expiry date.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Common
{
    public class SecurityFuncs
    {
        /// <summary>  
        /// 生成激活秘钥  
        /// </summary>  
        /// <param name="datetime">截止时间</param>  
        /// <param name="sn">设备SN</param>
        /// <param name="pcID">设备ID</param>  
        public static LicenseKey GenLicenseKey(string datetime, string sn, string pcID)
        {
            // datetime should be yyyyMMdd text, since CheckLicenseKey compares the decrypted value
            // as a string with today's date in that format. Any exception gives a null result.
            try
            {
                return new LicenseKey()
                {
                    License1 = Encrypt(datetime, sn),//加密时间
                    License2 = GenMD5(datetime, sn + pcID)//加密时间和地址组合的MD5值
                };
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return null;
        }
        public static RespMsg CheckLicenseKey(LicenseKey key, string sn, string pcID)
        {
            RespMsg ret = new RespMsg();
            try
            {
                // Zero padding is not removed on decryption, so the digest can match only when the
                // plaintext is a multiple of 8 bytes long, as an 8-character yyyyMMdd date is.
                string outDate = Decrypt(key.License1, sn);//解密的时间
                string retMD5 = GenMD5(outDate, sn + pcID);//生成MD5值
                // A different machine ID, or a serial that gives a different date or digest input,
                // changes the digest and fails here. An empty digest from a failed hash is also
                // rejected.
                if (string.IsNullOrEmpty(retMD5) || retMD5 != key.License2)//如果MD5没验证通过就是非法秘钥
                {
                    ret.Info = "当前License已损坏,请联系厂家";
                    ret.Msg = DisplayMsg.Parse("InvalidLicense");
                    return ret;
                }
                else
                {
                    // Equal-length digit strings in year-month-day order sort like the dates they
                    // stand for, so only a later day compares greater. The expiry day itself is
                    // still valid.
                    if (DateTime.Now.ToString("yyyyMMdd").CompareTo(outDate) > 0)
                    {
                        ret.Info = "当前License已超出试用期,请联系厂家";
                        ret.Msg = DisplayMsg.Parse("OverdueLicense");
                        return ret;
                    }
                }
                ret.Result = true;
                return ret;
            }
            catch (Exception ex)
            {
                ret.Info = ex.Message;
                Log.Error(ex);
            }

            return ret;
        }
        /// <summary>  
        /// 加密 
        /// </summary>  
        /// <param name="stringToEncrypt">需要加密的字符串</param>  
        /// <param name="sKey">密钥</param>  
        public static string Encrypt(string stringToEncrypt, string sKey)
        {
            // DES needs exactly 8 key bytes, so longer keys keep their last 8 characters. Shorter
            // keys, or keys with multi-byte characters, are rejected when the key is assigned. The
            // same bytes also serve as the IV.
            if (sKey.Length > 8)
            {
                sKey = sKey.Substring(sKey.Length - 8, 8);
            }
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            // Zero padding rounds the output up to a multiple of 8 bytes, so an 8-byte date
            // encrypts to 8 bytes, which is 16 hex characters.
            des.Padding = PaddingMode.Zeros;
            byte[] inputByteArray = Encoding.GetEncoding("UTF-8").GetBytes(stringToEncrypt);
            des.Key = Encoding.UTF8.GetBytes(sKey);
            des.IV = Encoding.UTF8.GetBytes(sKey);
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(), CryptoStreamMode.Write);
            cs.Write(inputByteArray, 0, inputByteArray.Length);
            cs.FlushFinalBlock();
            StringBuilder ret = new StringBuilder();
            foreach (byte b in ms.ToArray())
            {
                // Two uppercase hex characters per byte, which is the form Decrypt parses back.
                ret.AppendFormat("{0:X2}", b);
            }
            return ret.ToString();
        }
        /// <summary>  
        /// 解密  
        /// </summary>  
        /// <param name="stringToDecrypt">需要解密的字符串</param>  
        /// <param name="sKey">密钥长度大于等于8</param>  
        public static string Decrypt(string stringToDecrypt, string sKey)
        {
            if (sKey.Length > 8)
            {
                sKey = sKey.Substring(sKey.Length - 8, 8);
            }
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            des.Padding = PaddingMode.Zeros;
            // Each pair of hex characters becomes one byte; an odd trailing character is ignored.
            byte[] inputByteArray = new byte[stringToDecrypt.Length / 2];
            for (int x = 0; x < stringToDecrypt.Length / 2; x++)
            {
                int i = (Convert.ToInt32(stringToDecrypt.Substring(x * 2, 2), 16));
                inputByteArray[x] = (byte)i;
            }
            des.Key = Encoding.UTF8.GetBytes(sKey);
            des.IV = Encoding.UTF8.GetBytes(sKey);
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(), CryptoStreamMode.Write);
            cs.Write(inputByteArray, 0, inputByteArray.Length);
            cs.FlushFinalBlock();
            // Decoded with Encoding.Default although Encrypt used UTF-8; the two agree for ASCII
            // text such as digits.
            return Encoding.Default.GetString(ms.ToArray());
        }
        /// <summary>  
        /// 加密MD5  
        /// </summary>  
        /// <param name="datetime">截止时间</param>
        /// <param name="sn">设备SN</param>   
        public static string GenMD5(string datetime, string sn)
        {
            try
            {
                using (MD5 md5Hash = MD5.Create())
                {
                    // Hashes sn + datetime plus a fixed suffix as UTF-8 and returns 32 uppercase
                    // hex characters. From CheckLicenseKey, the hashed text is serial, machine ID,
                    // date, suffix.
                    return BitConverter.ToString(md5Hash.ComputeHash(Encoding.UTF8.GetBytes(sn + datetime + "key"))).Replace("-", "");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            // An empty result is what CheckLicenseKey treats as an invalid key.
            return "";
        }
        public static RespMsg SaveLicense(string sn, string pcID, LicenseKey key)
        {
            RespMsg ret = new RespMsg();
            try
            {
                ret = CheckLicenseKey(key, sn, pcID);
                if (!ret.Result)
                {
                    return ret;
                }
                Decrypt(key.License1, sn);
                // The path is built with a backslash separator, and CheckLicense builds the same
                // path to read the key back.
                string configPath = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\" + sn + ".ini";
                mConfig.XmlWrite(configPath, key);
                ret.Msg = DisplayMsg.Parse("ImportDone");
                ret.Result = true;
            }
            catch (Exception ex)
            {
                ret.Info = ex.Message;
                Log.Error(ex);
            }

            return ret;
        }
        public static RespMsg CheckLicense(string sn, string pcID)
        {
            RespMsg ret = new RespMsg();
            try
            {
                var configdir = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                string configPath = configdir + "\\" + sn + ".ini";
                // With no saved file, the ImportFailed message is returned and Result keeps its
                // constructed value.
                if (File.Exists(configPath))
                {
                    LicenseKey key = mConfig.XmlRead<LicenseKey>(configPath, false);

                    ret = CheckLicenseKey(key, sn, pcID);
                    if (!ret.Result)
                    {
                        return ret;
                    }
                    // Decrypted again only to put the expiry date into the Deadline message.
                    string outDate = Decrypt(key.License1, sn);//解密的时间  
                    ret.Msg = DisplayMsg.Parse("Deadline", outDate);
                    ret.Result = true;
                }
                else
                {
                    ret.Msg = DisplayMsg.Parse("ImportFailed");
                }
            }
            catch (Exception ex)
            {
                ret.Info = ex.Message;
                Log.Error(ex);
            }
            return ret;
        }
    }
}
