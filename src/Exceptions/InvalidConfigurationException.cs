/*
 * Exception for configuration settings that cannot be used, with static guards that throw it for a
 * missing or malformed application type and for a missing profile.
 */
using System;

namespace CynoDex.Configuration.Exceptions
{
    [Serializable]
    public class InvalidConfigurationException : Exception
    {
        public InvalidConfigurationException(string message) : base(message)
        {
            
        }

        public static void ValidateApplicationType(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new InvalidConfigurationException("No application name was found for the executing assembly");
            }
            // Dots and spaces are rejected, so "My.App" or "My App" throws while "MyApp" passes.
            if (name.IndexOfAny(['.', ' ']) != -1)
            {
                throw new InvalidConfigurationException(
                    $"Application type must not contain '.' or ' ' (space). Provided name: \"{name}\"");
            }
        }

        public static void ValidateProfile(string? profile)
        {
            // A whitespace-only profile counts as unset.
            if (string.IsNullOrWhiteSpace(profile))
            {
                throw new InvalidConfigurationException($"Profile name could not be inferred or was unset");
            }
        }
    }
}
