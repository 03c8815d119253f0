/*
 * Holds a named host's IP and port, formats them as an http URL, and supports shallow copies.
 */
namespace Meltalor.Extractor.App;

public class LiHostInfo : ICloneable
{
    public string name;
    public string ip;
    public int port;

    public string link => string.Format("http://{0}:{1}", ip, port);
    
    public object Clone()
    {
        // Shallow copy suffices here, since the fields are only immutable strings and an int.
        return this.MemberwiseClone();
    }
}
