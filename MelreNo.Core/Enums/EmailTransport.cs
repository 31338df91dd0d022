/*
 * Choices for a job's EmailTransport setting, stored as integers.
 */
namespace MelreNo.Core.Enums;

public enum EmailTransport
{
    Smtp,
    Graph
}
