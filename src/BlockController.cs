using UnityEngine;

// A block in the dock, waiting to be placed
public class BlockController : MonoBehaviour
{
    public BlockShape shape;
}
