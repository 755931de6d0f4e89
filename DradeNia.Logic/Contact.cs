using System;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace DradeNia.Logic
{
    /// <summary>
    /// Contact details. Used by the InstallationSite class.
    /// </summary>
    public class Contact
    {
        #region Properties

        public string FirstName { get; }
        public string Surname { get; }
        public string Phone { get; }
        public string Email { get; }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Contact constructor, sets all values to an empty string.
        /// </summary>
        internal Contact()
        {
            FirstName = "";
            Surname = "";
            Phone = "";
            Email = "";
        }

        /// <summary>
        /// Contact constructor that validates input on creation.
        /// </summary>
        /// <param name="firstName">First name of contact person</param>
        /// <param name="surname">Surname of contact person</param>
        /// <param name="phone">Phone number of contact person</param>
        /// <param name="email">Email address of site</param>
        public Contact(string firstName, string surname, string phone, string email)
        {
            // PRECONDITION: All input params must be valid
            try
            {
                // Both names are checked before either is assigned, so a rejected name leaves no
                // partly filled contact.
                ValidateName(firstName, surname);

                FirstName = firstName;
                Surname = surname;
            }
            catch (System.ArgumentException e)
            {
                throw e;
            }

            // The phone number is stored as given; no format or length check applies to it.
            Phone = phone;

            // The email must parse as a MailAddress; otherwise the constructor throws
            // ArgumentException.
            if (ValidateEmail(email)) Email = email;
            else
                throw new System.ArgumentException(
                    "Invalid email address: must follow the format 'name@name.domain'");
        }

        #endregion Constructors

        #region Methods

        private static void ValidateName(string firstName, string surname)
        {
            // The pattern matches any character outside A-Z and a-z, so a space, hyphen or
            // apostrophe rejects the name; for example "Mary Ann" and "O'Neil" both fail.
            Regex alphaOnly = new Regex(@"[^A-Za-z]");
            // Null and empty are rejected first, because Regex.IsMatch throws on a null input.
            if (string.IsNullOrEmpty(firstName))
            {
                throw new ArgumentException("Firstname cannot be null.");
            }
            if (string.IsNullOrEmpty(surname))
            {
                throw new ArgumentException("Surname cannot be null.");
            }
            if (alphaOnly.IsMatch(firstName) ||
                alphaOnly.IsMatch(surname))
            {
                throw new System.ArgumentException("Invalid contact name entered. Only alphabetic characters are allowed.");
            }

        }

        /// <summary>
        /// Returns false for null, empty or malformed input rather than throwing, because
        /// MailAddress reports these as FormatException or ArgumentException.
        /// </summary>
        public static bool ValidateEmail(string email)
        {
            try
            {
                new MailAddress(email);
                return true;
            }
            catch (FormatException) { return false; }
            catch (ArgumentException) { return false; }
        }

        #endregion Methods
    }
}
