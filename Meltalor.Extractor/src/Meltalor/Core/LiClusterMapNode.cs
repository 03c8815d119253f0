/*
 * Pairs a stream id with a cluster count that starts at one.
 */
namespace Meltalor.Core;

public class LiClusterMapNode
{
    public string streamId;
    public uint clusterCount = 1;

    public LiClusterMapNode()
    {
    }
}
