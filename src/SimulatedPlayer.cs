using System.Linq;
using UnityEngine;

public class SimulatedPlayer : MonoBehaviour
{
    [Tooltip("Reference to the Grid Manager that the player places blocks on")]
    [SerializeField] private GridManager gridManager;

    public bool IsTurnComplete { get; set; }
    private bool turnRequested;

    public bool CheckIfAnyPlacementPossible() => gridManager.currentBlocks.Any(block => gridManager.FitsAnywhere(block.shape));

    // The turn is played on the player's next frame
    public void RequestPlayTurn() => turnRequested = true;

    void Update()
    {
        if (!turnRequested) return;
        turnRequested = false;
        // Of every dock block at every position where it fits: the most lines cleared, ties going to the fewest
        // holes, then the least bumpiness
        BlockController bestBlock = null;
        Vector2Int bestPosition = default;
        (int, int, int) best = default;
        foreach (BlockController block in gridManager.currentBlocks) {
            foreach (Vector2Int position in gridManager.Positions()) {
                int[,] board = gridManager.GetGridState();
                int lines = gridManager.PlaceShape(board, block.shape, position.x, position.y);
                if (lines < 0) continue;
                var value = (lines, -gridManager.CalculateHoles(board), -gridManager.CalculateBumpiness(board));
                if (bestBlock == null || value.CompareTo(best) > 0) { bestBlock = block; bestPosition = position; best = value; }
            }
        }
        if (bestBlock != null) gridManager.PlaceBlock(bestBlock, bestPosition.x, bestPosition.y);
        IsTurnComplete = true;
    }
}
