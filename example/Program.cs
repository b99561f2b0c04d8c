/*
 * Takes a product id and a licence reference from the command line, then gets the licence details
 * from Authorization.ReadLicenceFile. It prints the four details that call returns and then prints
 * the result of checking them against the product with Authorization.CheckProductAuthorized.
 */
using System;
using System.Globalization;

namespace Ralnelix.Common.Install.Authorization.Example
{
    public class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // args[0] must be an integer in invariant-culture format; a missing or non-numeric
            // argument throws before any licence file is read.
            int productId = int.Parse(args[0], CultureInfo.InvariantCulture);
            string licenceReference = args[1];

            (string, string, string, string)? licenceDetails = Authorization.ReadLicenceFile(null, "Example");
            // A null result ends the program with nothing printed and no check made.
            if (licenceDetails == null)
            {
                return;
            }

            (string companyName, string companyReferenceNumber, string licenceCode, string authorizationCode) = licenceDetails.Value;
            Console.WriteLine($"Company name: {companyName}");
            Console.WriteLine($"Company reference number: {companyReferenceNumber}");
            Console.WriteLine($"Licence code: {licenceCode}");
            Console.WriteLine($"Authorization code: {authorizationCode}");

            AuthorizationResult result = Authorization.CheckProductAuthorized(productId, licenceReference, companyName, companyReferenceNumber, licenceCode, authorizationCode);
            Console.WriteLine($"Result: {result}");
        }
    }
}
