/*
 * Checks that SimpleCryptography round-trips a text with a given key and refuses a wrong key. It
 * also checks that Encrypt without a key throws, with an inner exception that names the calling
 * test assembly.
 */
using System;
using IrisProtectedConfigurationProvider;
using Xunit;

namespace IrisUserAgent.Tests
{
    public class SimpleCryptographyTest
    {
        [Fact]
        public void RoundTripsWithThePrivateKeyAndRefusesOthers()
        {
            string encrypted = SimpleCryptography.Encrypt("booking 42", "CHANGE_ME_KEY");
            Assert.NotEqual("booking 42", encrypted);
            Assert.Equal("booking 42", SimpleCryptography.Decrypt(encrypted, "CHANGE_ME_KEY"));
            // Decrypting with a different key throws InvalidOperationException instead of
            // returning garbled text.
            Assert.Throws<InvalidOperationException>(() => SimpleCryptography.Decrypt(encrypted, "WRONG_KEY"));
            var refused = Assert.Throws<InvalidOperationException>(() => SimpleCryptography.Encrypt("booking 42"));
            Assert.Contains("IrisUserAgent.Tests", refused.InnerException.Message);
        }
    }
}
