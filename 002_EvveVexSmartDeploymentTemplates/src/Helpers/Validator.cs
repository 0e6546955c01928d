/*
 * Validates user input for network settings, names, sizes, paths and passwords. Name checks are
 * layered. checkNameBase rejects blank input. checkName adds folder rules, and checkDNSName adds a
 * character whitelist. CheckNetbiosName builds on the DNS check with limits on length, digits and
 * dots. Most checks return false together with an error message for display. The address checks
 * return only a bool.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace EvveVex.SmartDeployment.Templates.Helpers
{
    public static class Validator
    {
        /// <summary>
        /// 2048 GB. CheckDiskSizeGB requires sizes strictly below this value.
        /// </summary>
        public const Int32 MaxNTFSPartitionSizeGB = 2*1024;

        public static bool CheckIPAddress(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
            {
                return false;
            }

            string[] ipSegments = ip.Split('.');

            if (ipSegments.Length != 4)
            {
                return false;
            }

            foreach (string seg in ipSegments)
            {
                Int32 i;
                // Int32.TryParse with default styles also accepts surrounding spaces and a sign,
                // so a part like " +1" counts as 1.
                if (!Int32.TryParse(seg, out i))
                {
                    return false;
                }

                if (i < 0 || i > 255)
                {
                    return false;
                }
            }

            return true;
        }

        public static bool CheckMask(string mask)
        {
            if (!CheckIPAddress(mask))
            {
                return false;
            }

            IPAddress maskIP;
            if (!IPAddress.TryParse(mask, out maskIP))
            {
                return false;
            }

            var byteIp = maskIP.GetAddressBytes();
            // BitConverter and NetworkToHostOrder together put the first octet in the most
            // significant bits on any byte order, so the binary string reads left to right as
            // written.
            var intIP = BitConverter.ToInt32(byteIp, 0);
            var hostIP = IPAddress.NetworkToHostOrder(intIP);
            string binaryIP = Convert.ToString((uint)hostIP, 2);
            var maskChars = binaryIP.ToCharArray();
            if (maskChars.Length != 32)
            {
                return false;
            }
            if (maskChars[0] != '1')
            {
                return false;
            }
            var current = '0';
            var readNum = 0;
            foreach (var c in maskChars)
            {
                if (current != c)
                {
                    readNum++;
                    current = c;
                }
            }
            if (readNum != 2)
            {
                return false;
            }
            return true;
        }

        public static bool CheckDns(string dns)
        {
            // An empty string means "not set" and is accepted. Null or whitespace goes to
            // CheckIPAddress and fails.
            return dns == String.Empty || CheckIPAddress(dns);
        }

        public static bool CheckGateway(string gateway)
        {
            return gateway == String.Empty || CheckIPAddress(gateway);
        }

        /// <summary>
        /// These are the characters checkName forbids in folder names. The error message lists them
        /// verbatim.
        /// </summary>
        private const string invalidChars = "\\/:*?\"\'`<>|[]+=;,";

        /// <summary>
        /// This is the minimum password length and is used only by CheckPassword.
        /// </summary>
        private const int minLength = 7;
        
        private static bool checkNameBase(string name, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(name))
            {
                error = "The name cannot be empty";
                return false;
            }

            return true;
        }

        private static bool checkName(string name, out string error)
        {
            error = null;
            if (!checkNameBase(name, out error))
            {
                return false;
            }

            // Indexing name[0] cannot fail here because checkNameBase has already rejected empty
            // names.
            if (name[0] == '.')
            {
                error = "The name cannot start with a period (.)";
                return false;
            }
            // Any character above code 127 counts as non-ASCII.
            if (name.Any(c => c > 127))
            {
                error = String.Format("{0}", "The name cannot contain non-ASCII characters");
                return false;
            }
            if (name.IndexOfAny(invalidChars.ToCharArray()) != -1)
            {
                error = String.Format("{0} {1}", "The name cannot contain any of the following characters:", invalidChars);
                return false;
            }
            if (name.Contains(' '))
            {
                error = "The name cannot contain a space character";
                return false;
            }

            return true;
        }

        private static bool checkDNSName(string name, out string error)
        {
            error = null;
            if (!checkNameBase(name, out error))
            {
                return false;
            }

            // Every character must come from this class, anchored at both ends. An empty string
            // would match, but checkNameBase has already rejected it.
            var hostMatchRegex = new Regex(@"^[a-zA-Z0-9-\.]*$");
            if (!hostMatchRegex.IsMatch(name))
            {
                error = @"The name cannot contain characters other than 'A-Z', 'a-z','0-9', '.' and '-'";
                return false;
            }

            return true;
        }

        public static bool CheckNetbiosName(string name, out string error)
        {
            if (!checkDNSName(name, out error))
            {
                return false;
            }

            // Checks run in order, so the first failure sets the message. "1234567890123456" fails
            // on length, "12345" fails as all digits, and "SRV.LOCAL" fails on the period.
            int maxLength = 15;
            if (name.Length > maxLength)
            {
                error = String.Format("The name cannot be longer than {0} characters", maxLength);
                return false;
            }

            if (name.All(char.IsNumber))
            {
                error = "The name cannot contain only numeric characters";
                return false;
            }

            if (name.Contains('.'))
            {
                error = "The name cannot contain a period (.)";
                return false;
            }

            return true;
        }

        public static bool CheckFolderName(string name, out string error)
        {
            return checkName(name, out error);
        }

        /// <summary>
        /// Server names get only the DNS character rules, with no length limit and no all-digits
        /// rule, unlike CheckNetbiosName.
        /// </summary>
        public static bool CheckServerName(string name, out string error)
        {
            return checkDNSName(name, out error);
        }

        public static bool CheckPositiveInteger(string value, out int result)
        {
            // result is set even on rejection. For example, "0" and "-5" return false with result
            // 0 and -5.
            if (!int.TryParse(value, out result))
            {
                return false;
            }

            if (result <= 0)
            {
                return false;
            }

            return true;
        }

        public static bool CheckDiskSizeGB(string value, out string error)
        {
            error = null;
            if (!CheckPositiveInteger(value, out int number))
            {
                error = "The size should be a positive integer";
                return false;
            }
            // The accepted range is 1 to 2047, so 2048 itself is rejected.
            if (number >= MaxNTFSPartitionSizeGB)
            {
                error = String.Format("The size should be less than {0} GB", MaxNTFSPartitionSizeGB);
                return false;
            }
            return true;
        }

        public static bool CheckCacheSizeGB(string value, out string error)
        {
            error = null;
            // Any positive integer passes, with no upper limit.
            if (!CheckPositiveInteger(value, out int number))
            {
                error = "The size should be a positive integer";
                return false;
            }
            if (number < 1)
            {
                error = "The size cannot be less than 1 GB";
                return false;
            }
            return true;
        }

        public static bool CheckSSVPath(string path, out string error)
        {
            error = null;
            // File.Exists is false for null, empty, or a directory path, so only an existing file
            // passes.
            if (!File.Exists(path))
            {
                error = "Path does not exist";
                return false;
            }

            return true;
        }

        public static bool CheckPassword(string path, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(path))
            {
                error = "Password cannot be empty";
                return false;
            }

            if (path.Length < minLength)
            {
                error = String.Format("Password cannot be shorter than {0} characters", minLength);
                return false;
            }

            // Each category adds one point: uppercase, lowercase, digit, and symbol or
            // punctuation. "Passw0rd" scores 3 and passes. "password1" scores 2 and fails.
            // "abcdefg" meets the length but scores 1.
            var score = 0;
            if (path.Any(char.IsUpper)) ++score;
            if (path.Any(char.IsLower)) ++score;
            if (path.Any(char.IsDigit)) ++score;
            if (path.Any(c => char.IsSymbol(c) || char.IsPunctuation(c))) ++score;

            if (score < 3) {
                error = String.Format("Passwords must contain characters from three of the following four categories: " +
                                      "Uppercase characters; " +
                                      "Lowercase characters; " +
                                      "Base 10 digits (0 through 9); " +
                                      "Non-alphabetic characters (for example, !, $, #, %)");
                return false;
            }

            return true;
        }

    }
}
