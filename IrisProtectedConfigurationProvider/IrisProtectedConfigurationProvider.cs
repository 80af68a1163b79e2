using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace IrisProtectedConfigurationProvider
{
    /// <summary>
    /// Static DES helper used by the provider below and by IrisUserAgent. A string decrypts only
    /// with the same _stringKey and _IV that encrypted it, so changing either makes existing
    /// protected config unreadable.
    /// </summary>
    static public class SimpleCryptography
    {
        static private byte[] _key = new byte[0];
        static private byte[] _IV = { 0, 0, 0, 0, 0, 0, 0, 0 };

        static private string _stringKey = "CHANGE_ME_KEY";

        #region Cryptography Methods
        /// <summary>
        /// An empty privateKey means the caller is checked by assembly identity instead. A
        /// non-empty one must equal _stringKey exactly or it throws. DES needs an 8-byte key, so
        /// Substring(0, 8) throws if _stringKey is shorter than 8 characters.
        /// </summary>
        static public string Encrypt(string text, string privateKey = "")
        {
            string encrypted = string.Empty;

            // ************** Security ************** //
            if (string.IsNullOrEmpty(privateKey))
                // If no password is provided, let's check if the caller is permitted to use the class
                CheckRestriction(Assembly.GetCallingAssembly());
            else if (!privateKey.Equals(_stringKey))
                // Check if both private keys match
                throw new InvalidOperationException("Non matching private key!");
            // ************ End Security ************ //

            _key = Encoding.UTF8.GetBytes(_stringKey.Substring(0, 8));
            using DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            byte[] inputByteArray = Encoding.UTF8.GetBytes(text);
            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(_key, _IV), CryptoStreamMode.Write))
                {
                    cs.Write(inputByteArray, 0, inputByteArray.Length);
                    // Writes the padded last block. Without it, ms lacks the final block and the
                    // result does not decrypt.
                    cs.FlushFinalBlock();
                    // Read ms inside the using block, because disposing the CryptoStream also
                    // closes ms.
                    encrypted = Convert.ToBase64String(ms.ToArray());
                }
            }
            return encrypted;
        }

        static public string Decrypt(string text, string privateKey = "")
        {
            string decrypted = string.Empty;

            // ************** Security ************** //
            if (string.IsNullOrEmpty(privateKey))
                // If no password is provided, let's check if the caller is permitted to use the class
                CheckRestriction(Assembly.GetCallingAssembly());
            else if (!privateKey.Equals(_stringKey))
                // Check if both private keys match
                throw new InvalidOperationException("Non matching private key!");
            // ************ End Security ************ //

            _key = Encoding.UTF8.GetBytes(_stringKey.Substring(0, 8));
            using DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            // Base64 has no spaces, so any space is a '+' that was turned into a space on the way
            // in. Restoring it leaves valid input unchanged.
            text = text.Replace(" ", "+");
            byte[] inputByteArray = Convert.FromBase64String(text);
            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(_key, _IV), CryptoStreamMode.Write))
                {
                    cs.Write(inputByteArray, 0, inputByteArray.Length);
                    // Checks and strips the padding. A wrong key or damaged input throws
                    // CryptographicException here.
                    cs.FlushFinalBlock();
                    decrypted = Encoding.UTF8.GetString(ms.ToArray());
                }
            }
            return decrypted;
        }
        #endregion

        #region Utility Methods
        static private void CheckRestriction(Assembly calling)
        {
            if (!calling.FullName.Equals("IrisProtectedConfigurationProvider, Version=1.0.0.0, Culture=neutral, PublicKeyToken=19732a46eb70a635") &&
                !(calling.FullName.StartsWith("IrisUserAgent,") && calling.FullName.EndsWith(", PublicKeyToken=19732a46eb70a635")))
                throw new InvalidOperationException("Operation is not valid due to the current state of the object.", new ApplicationException("Calling assembly is '" + calling.FullName + "'."));
        }
        #endregion
    }

    /// <summary>
    /// This class can only be used by the configuration framework or by its own assembly - no other code
    /// can use its features
    /// </summary>
    public class IrisProtectedConfigurationProvider : ProtectedConfigurationProvider
    {
        /// <summary>
        /// Called by the configuration framework when a section is protected. The whole section XML
        /// is encrypted and wrapped in one EncryptedData element. The inner call passes no key, so
        /// SimpleCryptography checks this assembly as the caller, and its list accepts it.
        /// </summary>
        public override XmlNode Encrypt(XmlNode node)
        {
            // Note for the team: "node" represents what is entered in the config file 

            // ************** Security ************** //
            // Only the configuration framework or this assembly may access the class
            CheckRestriction(Assembly.GetCallingAssembly());
            // ************ End Security ************ //

            string encrypted = SimpleCryptography.Encrypt(node.OuterXml);
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml("<EncryptedData>" + encrypted + "</EncryptedData>");
            return doc.DocumentElement;
            // Note for the team: which mean the returned node is "<EncryptedData>" + encrypted + "</EncryptedData>"
        }

        /// <summary>
        /// Reverses Encrypt. The decrypted text must be a well-formed element, or LoadXml throws.
        /// </summary>
        public override XmlNode Decrypt(XmlNode encryptedNode)
        {
            // ************** Security ************** //
            // Only the configuration framework or this assembly may access the class
            CheckRestriction(Assembly.GetCallingAssembly());
            // ************ End Security ************ //

            string decrypted = SimpleCryptography.Decrypt(encryptedNode.InnerText);
            XmlDocument doc = new XmlDocument() { PreserveWhitespace = true };
            doc.LoadXml(decrypted);
            return doc.DocumentElement;
        }

        /// <summary>
        /// GetCallingAssembly is the immediate caller. Accepts System.Configuration of any version
        /// with that token, or this assembly at 1.0.0.0.
        /// </summary>
        static private void CheckRestriction(Assembly calling)
        {
            if (!(calling.FullName.StartsWith("System.Configuration,") && calling.FullName.EndsWith(", PublicKeyToken=b03f5f7f11d50a3a")) &&
                !calling.FullName.Equals("IrisProtectedConfigurationProvider, Version=1.0.0.0, Culture=neutral, PublicKeyToken=19732a46eb70a635"))
                throw new InvalidOperationException("Operation is not valid due to the current state of the object.", new ApplicationException("Calling assembly is '" + calling.FullName + "'."));
        }
    }
}
