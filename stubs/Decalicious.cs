// Stand-in for the Decalicious decal library: one type, so that its namespace is there.
namespace Decalicious {
    public class Decal : UnityEngine.MonoBehaviour { }
}
