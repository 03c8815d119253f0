/*
 * Exception subclass that carries only a message, passed unchanged to the base Exception.
 */
namespace Meltalor.Extractor.App;

public class LiAppException(string message) : Exception(message)
{
}
