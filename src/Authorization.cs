/*
 * Validates product licences by checking a 16-character authorization code against a 24-character
 * licence code, a year-release licence reference and company details, and reads those values from
 * a licence text file. CheckProductAuthorized verifies fields of the authorization code in a fixed
 * order and returns the first failure as an AuthorizationResult. Each check rebuilds a field by
 * encoding a number with Base32.FromDecimal and keeping its rightmost digits. Base32 uses its own
 * 32-character alphabet plus a position-dependent rotation, and ToBinary reverses that rotation to
 * read the licence code's 120 product bits. Encryption and StringExtension are small helpers for
 * storing codes and taking string ends.
 */
using MoreLinq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Ralnelix.Common.Install.Authorization
{
    /// <summary>
    /// Outcome of CheckProductAuthorized, naming the first check that failed, or ProductAuthorized
    /// when all pass.
    /// </summary>
    public enum AuthorizationResult
    {
        ProductAuthorized,
        InvalidCodeLength,
        InvalidLicenceReference,
        InvalidLicenceCode,
        InvalidAuthorizationCode,
        InvalidCustomerDetails,
        ProductNotAuthorized
    }

    public class Authorization
    {
        /// <summary>
        /// After dashes are removed, 24 base32 digits decode to 120 bits, one per product id from 0
        /// to 119.
        /// </summary>
        private const int ValidLicenceCodeLength = 24;
        private const int ValidAuthorizationCodeLength = 16;
        /// <summary>
        /// Release used when a licence reference has no "-release" part, so "2019" parses as
        /// release 1.
        /// </summary>
        private const int DefaultReleaseNumber = 1;

        /// <summary>
        /// Checks run in a fixed order and the first failure is returned: customer details present,
        /// code lengths, authorization self-check, licence code checksum, licence reference,
        /// company reference, then the product bit.
        /// </summary>
        public static AuthorizationResult CheckProductAuthorized(int productId, string licenceReference, string companyName, string companyReferenceNumber, string licenceCode, string authorizationCode)
        {
            if (string.IsNullOrWhiteSpace(companyName) || string.IsNullOrWhiteSpace(companyReferenceNumber))
            {
                return AuthorizationResult.InvalidCustomerDetails;
            }

            // Dashes are removed before the length test, so grouped input such as
            // "XXXX-XXXX-XXXX-XXXX" counts as 16 characters.
            licenceCode = licenceCode.Replace("-", string.Empty).Trim();
            authorizationCode = authorizationCode.Replace("-", string.Empty).Trim();

            if ((licenceCode.Length != ValidLicenceCodeLength) || (authorizationCode.Length != ValidAuthorizationCodeLength))
            {
                return AuthorizationResult.InvalidCodeLength;
            }

            // Verify authorization code
            string verificationCode = StringExtension.Left(authorizationCode, 4);
            // The first four characters must match the encoded sum of the character codes of the
            // last eight characters. Those eight overlap the licence reference and company fields,
            // so changing any of them fails here before the later checks run.
            string calculatedVerificationCode = StringExtension.Right(Base32.FromDecimal(StringExtension.Right(authorizationCode, 8).Sum(base32Digit => base32Digit)), 4);
            if (verificationCode != calculatedVerificationCode)
            {
                return AuthorizationResult.InvalidAuthorizationCode;
            }

            // Verify licence code (first part)
            string licenceCodeFirstPart = authorizationCode.Substring(4, 4);
            // Characters 4 to 7 hold a checksum over the sum of every character code in the
            // cleaned licence code.
            calculatedVerificationCode = StringExtension.Right(Base32.FromDecimal(licenceCode.Sum(base32Digit => base32Digit)), 4);
            if (licenceCodeFirstPart != calculatedVerificationCode)
            {
                return AuthorizationResult.InvalidLicenceCode;
            }

            // Verify licence reference
            (int licenceYear, int licenceRelease) = ParseLicenceReference(licenceReference);
            string licenceReferenceChecksum = authorizationCode.Substring(8, 2);
            // Years after 2020 use a different formula. For "2023-2", year 23 gives 23*26+2+62 =
            // 662. For "2019-1", year 19 gives 19*32+1 = 609. Only the last two digits of the
            // encoding are compared with characters 8 and 9.
            int yearReleaseDecimal = (licenceYear > 20 ? licenceYear * 26 + licenceRelease + 62 : licenceYear * 32 + licenceRelease);
            calculatedVerificationCode = StringExtension.Right(Base32.FromDecimal(yearReleaseDecimal), 2);
            if (licenceReferenceChecksum != calculatedVerificationCode)
            {
                return AuthorizationResult.InvalidLicenceReference;
            }

            // Verify company reference
            string customerReferenceCode = StringExtension.Right(authorizationCode, 6);
            // The last six characters must match the company checksum, which also depends on the
            // licence year.
            calculatedVerificationCode = StringExtension.Right(Base32.FromDecimal(GetCompanyReferenceChecksum(companyName, companyReferenceNumber, licenceYear)), 6);

            if (customerReferenceCode != calculatedVerificationCode)
            {
                return AuthorizationResult.InvalidCustomerDetails;
            }

            // Verify product authorized
            if (!CheckProductAuthorized(licenceCode, productId))
            {
                return AuthorizationResult.ProductNotAuthorized;
            }

            return AuthorizationResult.ProductAuthorized;
        }

        /// <summary>
        /// Returns true for blank input and for a code that, once dashes are removed, is 16 or 24
        /// letters, digits or underscores. EncryptCode output is 20 or 32 characters long, so it
        /// returns false.
        /// </summary>
        public static bool IsPlainTextAuthCode(string authCode)
        {
            if (string.IsNullOrWhiteSpace(authCode))
            {
                return true;
            }

            authCode = authCode.Replace("-", string.Empty);

            if (authCode.Length != ValidAuthorizationCodeLength && authCode.Length != ValidLicenceCodeLength)
            {
                return false;
            }

            return authCode.All(ch => char.IsLetterOrDigit(ch) || ch == '_');
        }

        /// <summary>
        /// Returns null when the dialog is cancelled or the file fails the header test; on a failed
        /// header the user is shown a message first. Otherwise it returns the four lines after the
        /// header, in file order.
        /// </summary>
        public static (string, string, string, string)? ReadLicenceFile(IWin32Window ownerWindow, string productTitle)
        {
            string caption = $"{productTitle} - Open Licence File";

            using (OpenFileDialog fileDialog = new OpenFileDialog())
            {
                fileDialog.Title = caption;
                fileDialog.Filter = "Text files (*.txt)|*.txt|All files(*.*)|*.*";

                if (fileDialog.ShowDialog(ownerWindow) != DialogResult.OK)
                {
                    return null;
                }

                string[] lines = File.ReadAllLines(fileDialog.FileName);

                // The file needs at least five lines, with the first line starting with the header
                // marker.
                if ((lines.Length >= 5) && lines[0].StartsWith("<1<2<3<AUTO FILL RALNELIX LICENCE DETAILS FILE>3>2>1>"))
                {
                    return (lines[1], lines[2], lines[3], lines[4]);
                }

                MessageBox.Show(ownerWindow, "Selected file is not a valid licence file.", caption);
                return null;
            }
        }

        /// <summary>
        /// Builds a number from five characters of the upper-cased company name and the numeric
        /// company reference. long.Parse throws if the reference is not a whole number.
        /// </summary>
        private static long GetCompanyReferenceChecksum(string companyName, string companyReferenceNumber, int licenceYear)
        {
            string companyNameUpper = companyName.ToUpper(CultureInfo.InvariantCulture);

            if (companyNameUpper.Length < 4)
            {
                // A name shorter than four characters is replaced by a fixed name, so the four
                // evenly spaced sample positions below stay within the array.
                companyNameUpper = "RALNELIX";
            }

            char[] companyNameChars = companyNameUpper.ToCharArray();

            if (licenceYear > 20)
            {
                // For years after 2020, every even-indexed upper-case letter is lower-cased, which
                // changes its character code. The loop direction has no effect on the result.
                for (int i = companyNameChars.Length - 1; i >= 0; i--)
                {
                    if ((i % 2 == 0) && char.IsUpper(companyNameChars[i]))
                    {
                        companyNameChars[i] = char.ToLower(companyNameChars[i]);
                    }
                }
            }

            char char0 = companyNameChars[0];
            // For an 8-character name the samples are indexes 0, 2, 4, 6 and 7.
            char char1 = companyNameChars[companyNameChars.Length / 4];
            char char2 = companyNameChars[companyNameChars.Length / 2];
            char char3 = companyNameChars[companyNameChars.Length * 3 / 4];
            char char4 = companyNameChars[companyNameChars.Length - 1];

            long crn = long.Parse(companyReferenceNumber, CultureInfo.InvariantCulture);

            if (licenceYear <= 20)
            {
                return ((char0 + char1 + char2 + char3 + char4) + crn) * 34657;
            }

            // Math.Abs keeps the result non-negative. FromDecimal would otherwise turn a negative
            // value into zero.
            return (Math.Abs(crn - (char0 + char1 + char2 + char3 + char4))) * 2673;
        }

        /// <summary>
        /// Reads the bit for productId from the decoded licence code, treating blank codes and ids
        /// outside 0 to 119 as not authorized.
        /// </summary>
        private static bool CheckProductAuthorized(string licenceCode, int productId)
        {
            if (string.IsNullOrWhiteSpace(licenceCode))
            {
                return false;
            }

            if (productId < 0 || productId > 119)
            {
                return false;
            }

            string licenceCodeBinary = Base32.ToBinary(licenceCode);
            // The bit string is reversed, so product 0 is the last bit decoded and product 119 the
            // first.
            return licenceCodeBinary.Reverse().ToList()[productId] == '1';
        }

        /// <summary>
        /// Splits on '-' and subtracts 2000 from the year, so "2023-4" gives (23, 4). A non-numeric
        /// part makes int.Parse throw.
        /// </summary>
        public static (int year, int release) ParseLicenceReference(string licenceReference)
        {
            string[] yearRelease = licenceReference.Split('-');
            return (int.Parse(yearRelease[0], CultureInfo.InvariantCulture) - 2000,
                yearRelease.Length > 1 ? int.Parse(yearRelease[1], CultureInfo.InvariantCulture) : DefaultReleaseNumber);
        }
    }

    public static class Base32
    {
        private static System.Collections.ObjectModel.ReadOnlyCollection<char> Base32Digits { get; } = new List<char> {
                'F', 'G', 'K', '3', 'T', 'N', 'E', '9', '6', '1',
                'Q', 'Z', 'H', 'R', '4', 'J', 'L', 'B', 'Y', '8',
                '7', 'U', 'C', 'V', 'D', '5', 'P',
                'X', '2', 'S', 'A', 'M' }
            .AsReadOnly();

        /// <summary>
        /// Each group of eight digits has its rotation undone, and each digit's alphabet index is
        /// written as five bits, giving 40 bits per group.
        /// </summary>
        public static string ToBinary(string base32Value)
        {
            if ((base32Value.Length % 8) != 0)
            {
                throw new ArgumentOutOfRangeException(nameof(base32Value), "Number of digits in base32 value should be multiples of 8.");
            }

            int bundles = base32Value.Length / 8;
            StringBuilder binaryValue = new StringBuilder();
            for (int i = 0; i < bundles; i++)
            {
                string base32Bundle = CycleBase32(base32Value.Substring(i * 8, 8), false);
                for (int j = 0; j < base32Bundle.Length; j++)
                {
                    char digit = base32Bundle[j];
                    string binaryDigits = Convert.ToString(Base32Digits.IndexOf(digit), 2).PadLeft(5, '0');
                    binaryValue.Append(binaryDigits);
                }
            }
            return binaryValue.ToString();
        }

        /// <summary>
        /// Always returns exactly eight digits, so taking the rightmost 2, 4 or 6 in the checks
        /// never runs past the start.
        /// </summary>
        public static string FromDecimal(long value)
        {
            return CycleBase32(FromDecimalRaw(value), true);
        }

        private static string FromDecimalRaw(long value)
        {
            // Negative inputs are clamped to zero, which encodes as eight copies of the first
            // alphabet character before rotation.
            if (value < 0)
            {
                value = 0;
            }

            StringBuilder base32Value = new StringBuilder();

            for (int i = 0; i < 8; i++)
            {
                // Takes the lowest five bits eight times, placing each new digit at the front.
                // Bits above the 40th are dropped, and 33 becomes six zero digits followed by two
                // ordinal-1 digits.
                int remainder = (int)value & 0x1F;
                base32Value.Insert(0, Base32Digits[remainder]);
                value = value >> 5;
            }

            return base32Value.ToString();
        }

        /// <summary>
        /// Shifts the digit at index i by 2i+1 alphabet positions: forward when encoding and
        /// backward when decoding. Index 0 moves 1 place and index 7 moves 15, so each call is
        /// undone by the call with the opposite direction.
        /// </summary>
        private static string CycleBase32(string base32Value, bool cycleForward)
        {
            if (base32Value.Length != 8)
            {
                throw new ArgumentOutOfRangeException(nameof(base32Value), "Base32 value should be 8 digits.");
            }

            int cycleSign = cycleForward ? 1 : -1;

            StringBuilder cycledBase32Value = new StringBuilder();
            // Uses MoreLinq's indexed ForEach so each digit's shift can depend on its position.
            base32Value.ForEach((base32Digit, index) =>
            {
                int ordinal = Base32Digits.IndexOf(base32Digit);
                int cycle = cycleSign * (index * 2 + 1);
                // Adding 32 before the modulo keeps the backward shift of up to 15 from producing
                // a negative index.
                int cycledOrdinal = (ordinal + cycle + 32) % 32;
                char cycledBase32Digit = Base32Digits[cycledOrdinal];
                cycledBase32Value.Append(cycledBase32Digit);
            });

            return cycledBase32Value.ToString();
        }
    }

    public class Encryption
    {
        /// <summary>
        /// Base64-encodes everything except the last four characters after dashes are removed, then
        /// appends those four unchanged. A 16-character code becomes 20 characters.
        /// </summary>
        public static string EncryptCode(string plainTextCode)
        {
            plainTextCode = plainTextCode.Replace("-", string.Empty).Trim();
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(plainTextCode.Substring(0, plainTextCode.Length - 4))) + plainTextCode.Substring(plainTextCode.Length - 4, 4);
        }

        /// <summary>
        /// Reverses EncryptCode by Base64-decoding all but the last four characters. Blank input
        /// gives an empty string.
        /// </summary>
        public static string DecryptCode(string encryptedCode)
        {
            if (string.IsNullOrWhiteSpace(encryptedCode))
            {
                return string.Empty;
            }

            byte[] base64EncodedBytes = Convert.FromBase64String(encryptedCode.Substring(0, encryptedCode.Length - 4));
            return Encoding.UTF8.GetString(base64EncodedBytes) + encryptedCode.Substring(encryptedCode.Length - 4, 4);
        }
    }

    public static class StringExtension
    {
        public static string Left(this string source, int count)
        {
            return source.Substring(0, count);
        }

        /// <summary>
        /// Returns the last count characters. Substring throws if count is larger than the string's
        /// length.
        /// </summary>
        public static string Right(this string source, int count)
        {
            return source.Substring(source.Length - count);
        }
    }
}
