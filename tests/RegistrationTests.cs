/*
 * Checks the JSON form of the registration wrappers and how license keys are read. A key is Base64
 * of an 8-byte expiry in DateTime binary form followed by a 256-byte signature. The constructor
 * reads these parts without checking the signature, while validating the same key is expected to
 * throw.
 */
using System;
using TelriNia.Xrm.PowerPack.Registration;
using TelriNia.Xrm.PowerPack.RegistrationService;
using Xunit;

namespace TelriNia.Xrm.Tests
{
    public class RegistrationTests
    {
        [Fact]
        public void RegistrationAnswersGoToAndFromJson()
        {
            // Wrappers serialise their keys in alphabetical order, with Success true.
            Assert.Equal("{\"LicenseKey\":\"ABC\",\"Success\":true}", new LicenseKeyWrapper("ABC").ToJSONString());
            Assert.Equal("{\"Status\":{},\"Success\":true}", new StatusWrapper(new Status()).ToJSONString());
            Assert.NotNull(RegFormValuesWrapper.GetRegFormValues("{}"));
            // Text that is not valid JSON must throw, while an empty object still yields values.
            Assert.ThrowsAny<Exception>(() => RegFormValuesWrapper.GetRegFormValues("{not json"));
            Assert.Throws<Exception>(() => new LicenseKeyWrapper(null));
        }

        [Theory]
        [InlineData("not a key")]
        [InlineData("AAAAAAAAAAA=")]
        public void MalformedKeyIsRefused(string key)
        {
            Assert.Equal("License key is malformed.", Assert.Throws<Exception>(() => new LicenseKey(key)).Message);
        }

        [Fact]
        public void KeyIsReadIntoExpirationAndSignatureAndDoesNotCheck()
        {
            var expiry = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Byte i of the signature part holds i, so Signature[1] is byte 9 of the key and
            // equals 9.
            var bytes = new byte[8 + 256];
            BitConverter.GetBytes(expiry.ToBinary()).CopyTo(bytes, 0);
            for (int i = 8; i < bytes.Length; i++) bytes[i] = (byte)i;
            string key = Convert.ToBase64String(bytes);

            var read = new LicenseKey(key);
            Assert.Equal(expiry, read.ExpirationDate);
            Assert.Equal(256, read.Signature.Length);
            Assert.Equal(9, read.Signature[1]);
            // Validating this key against an organisation and feature is expected to throw.
            Assert.ThrowsAny<Exception>(() => LicenseKeyStatus.ValidateKeyGetExpirationDate(key, Guid.NewGuid(), "org", "PST"));
        }
    }
}
