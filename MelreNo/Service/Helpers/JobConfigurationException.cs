/*
 * Exception for an invalid job definition; it carries only a message.
 */
namespace MelreNo.Service.Helpers;

public class JobConfigurationException : Exception
{
    public JobConfigurationException(string message)
        : base(message) { }
}
