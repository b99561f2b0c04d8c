/*
 * Exercises the authorization library with xUnit: the result codes CheckProductAuthorized gives
 * for bad input, telling plain from encrypted codes, the encryption round trip, reading a licence
 * file through its dialog, parsing licence references, base-32 conversion and the string slicing
 * helpers. The dialog test drives the window by running xdotool alongside it, so it needs that
 * tool and a visible desktop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Ralnelix.Common.Install.Authorization.Tests
{
    public class AuthorizationTests
    {
        /// <summary>
        /// Codes in the dashed shape of groups of four characters; the tests below cut them to two
        /// groups to provoke length errors.
        /// </summary>
        private const string LicenceCode = "0000-0000-0000-0000-0000-0000";
        private const string AuthorizationCode = "0000-0000-0000-0000";

        [Fact]
        public void CheckProductAuthorizedRefusesInvalidDetailsAndCodes()
        {
            // A whitespace-only company name and an empty reference number are both reported as
            // InvalidCustomerDetails.
            Assert.Equal(AuthorizationResult.InvalidCustomerDetails, Authorization.CheckProductAuthorized(5, "2021-2", " ", "1234", LicenceCode, AuthorizationCode));
            Assert.Equal(AuthorizationResult.InvalidCustomerDetails, Authorization.CheckProductAuthorized(5, "2021-2", "Company", string.Empty, LicenceCode, AuthorizationCode));
            // Cutting either code to two groups gives InvalidCodeLength.
            Assert.Equal(AuthorizationResult.InvalidCodeLength, Authorization.CheckProductAuthorized(5, "2021-2", "Company", "1234", "0000-0000", AuthorizationCode));
            Assert.Equal(AuthorizationResult.InvalidCodeLength, Authorization.CheckProductAuthorized(5, "2021-2", "Company", "1234", LicenceCode, "0000-0000"));

            // '0' is not a base-32 digit, so these check digits can never match
            Assert.Equal(AuthorizationResult.InvalidAuthorizationCode, Authorization.CheckProductAuthorized(5, "2021-2", "Company", "1234", LicenceCode, AuthorizationCode));
        }

        [Fact]
        public void IsPlainTextAuthCodeTellsPlainFromStoredCodes()
        {
            Assert.True(Authorization.IsPlainTextAuthCode(string.Empty));
            // The empty string and a code containing '_' count as plain text, while EncryptCode
            // output and a code ending in '!' do not.
            Assert.True(Authorization.IsPlainTextAuthCode("ABCD-EFGH-JKLM-NP_R"));
            Assert.False(Authorization.IsPlainTextAuthCode(Encryption.EncryptCode("ABCD-EFGH-JKLM-NPQR")));
            Assert.False(Authorization.IsPlainTextAuthCode("ABCD-EFGH-JKLM-NPQ!"));
        }

        [Fact]
        public void DecryptCodeReturnsEncryptedCodeWithoutDashes()
        {
            // Decryption gives back the sixteen code characters without their dashes, and empty
            // input gives empty output.
            Assert.Equal("ABCDEFGHJKLMNPQR", Encryption.DecryptCode(Encryption.EncryptCode("ABCD-EFGH-JKLM-NPQR")));
            Assert.Equal(string.Empty, Encryption.DecryptCode(string.Empty));
        }

        [Fact]
        public async Task ReadLicenceFileReturnsDetailsOfFileChosenInDialog()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            string licenceFileName = Path.Combine(folder, "licence.txt");
            // A header line followed by company name, reference number, licence code and
            // authorization code, one per line, which is the order of the tuple expected back.
            File.WriteAllLines(licenceFileName, new[] { "<1<2<3<AUTO FILL RALNELIX LICENCE DETAILS FILE>3>2>1>", "Company", "1234", LicenceCode, AuthorizationCode });

            // Runs on a pool thread because ReadLicenceFile blocks while its dialog is open;
            // xdotool waits for the window named after the product, types the path and presses
            // Return.
            Task typeFileName = Task.Run(() =>
            {
                RunXdotool($"search --sync --onlyvisible --name \"Test Product - Open Licence File\" windowfocus --sync type \"{licenceFileName}\"");
                RunXdotool("key Return");
            });

            (string, string, string, string)? licenceDetails = Authorization.ReadLicenceFile(null, "Test Product");
            // Awaiting after the dialog returns surfaces any failure to start xdotool before the
            // folder is removed.
            await typeFileName;
            Directory.Delete(folder, true);

            Assert.Equal(("Company", "1234", LicenceCode, AuthorizationCode), licenceDetails);
        }

        [Fact]
        public void ParseLicenceReferenceReadsYearAndRelease()
        {
            // The year is reduced to its last two digits, and a reference with no release part
            // gives release 1.
            Assert.Equal((21, 3), Authorization.ParseLicenceReference("2021-3"));
            Assert.Equal((19, 1), Authorization.ParseLicenceReference("2019"));
        }

        [Fact]
        public void Base32ConvertsToAndFromDecimal()
        {
            long value = 987654321012;
            // The base-32 string must convert back to the value's binary digits, left-padded with
            // zeros to 40.
            Assert.Equal(Convert.ToString(value, 2).PadLeft(40, '0'), Base32.ToBinary(Base32.FromDecimal(value)));
            // A negative value gives the same string as zero.
            Assert.Equal(Base32.FromDecimal(0), Base32.FromDecimal(-7));
            // ToBinary rejects this string with ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => Base32.ToBinary("FGK3TNE"));
        }

        [Fact]
        public void StringExtensionTakesLeftAndRightCharacters()
        {
            Assert.Equal("AB", "ABCDEF".Left(2));
            Assert.Equal("EF", "ABCDEF".Right(2));
        }

        private static void RunXdotool(string arguments)
        {
            // Starts xdotool directly without the shell and blocks until it exits, so the search,
            // typing and key press run strictly in order.
            using (Process xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false }))
            {
                xdotool.WaitForExit();
            }
        }
    }
}
