using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class GridManager : MonoBehaviour
{
    [Header("Grid Settings")]
    public int gridWidth = 8;
    public int gridHeight = 8;
    [Tooltip("Shapes that can be dealt; filled with the standard set when empty")]
    public List<BlockShape> availableBlocks = new List<BlockShape>();
    [Tooltip("Reference to the Game Manager that keeps the score")]
    [SerializeField] private GameManager gameManager;

    public List<BlockController> currentBlocks = new List<BlockController>(); // The dock
    private int[,] grid; // [x, y], y = 0 the bottom row, 1 = filled
    private int lastLinesCleared;

    void Awake()
    {
        grid = new int[gridWidth, gridHeight];
        if (availableBlocks == null || availableBlocks.Count == 0) availableBlocks = BlockShape.GetStandardShapes();
    }

    public void ClearGrid() => Array.Clear(grid);
    public bool IsCellOccupied(int x, int y) => grid[x, y] == 1;
    public int[,] GetGridState() => (int[,])grid.Clone();
    public int GetLastLinesCleared() => lastLinesCleared;

    public void SpawnSpecificBlock(BlockShape shape)
    {
        BlockController block = new GameObject($"Block {shape.shapeName}").AddComponent<BlockController>();
        block.shape = shape;
        currentBlocks.Add(block);
    }

    public void RemoveBlock(BlockController block) => currentBlocks.Remove(block);

    // Places a dock block with its bottom-left at (x, y) when it fits: clears the full lines, raises the score
    // (a point a cell, ten a line) and takes the block out of the dock.
    public bool PlaceBlock(BlockController block, int x, int y)
    {
        int lines = PlaceShape(grid, block.shape, x, y);
        if (lines < 0) return false;
        lastLinesCleared = lines;
        if (gameManager != null) gameManager.AddScore(block.shape.cells.Length + 10 * lines);
        RemoveBlock(block);
        Destroy(block.gameObject);
        return true;
    }

    // Fills the shape's cells on the board when all lie on it and are empty, then clears every full row and
    // column together. Returns the lines cleared, or -1 when the shape does not fit.
    public int PlaceShape(int[,] board, BlockShape shape, int x, int y)
    {
        if (!Fits(board, shape, x, y)) return -1;
        foreach (Vector2Int cell in shape.cells) board[x + cell.x, y + cell.y] = 1;
        int width = board.GetLength(0), height = board.GetLength(1);
        var fullColumns = Enumerable.Range(0, width).Where(i => Enumerable.Range(0, height).All(j => board[i, j] == 1)).ToList();
        var fullRows = Enumerable.Range(0, height).Where(j => Enumerable.Range(0, width).All(i => board[i, j] == 1)).ToList();
        foreach (int i in fullColumns) for (int j = 0; j < height; j++) board[i, j] = 0;
        foreach (int j in fullRows) for (int i = 0; i < width; i++) board[i, j] = 0;
        return fullColumns.Count + fullRows.Count;
    }

    static bool Fits(int[,] board, BlockShape shape, int x, int y) => shape.cells.All(cell =>
        x + cell.x >= 0 && x + cell.x < board.GetLength(0) && y + cell.y >= 0 && y + cell.y < board.GetLength(1) && board[x + cell.x, y + cell.y] == 0);

    public IEnumerable<Vector2Int> Positions() =>
        from x in Enumerable.Range(0, gridWidth) from y in Enumerable.Range(0, gridHeight) select new Vector2Int(x, y);

    public bool FitsAnywhere(BlockShape shape) => Positions().Any(position => Fits(grid, shape, position.x, position.y));

    public bool CheckGameOver() => !availableBlocks.Any(FitsAnywhere);

    // A column's height is its highest filled y plus 1, 0 when it is empty
    int[] ColumnHeights(int[,] board) => Enumerable.Range(0, board.GetLength(0))
        .Select(x => Enumerable.Range(0, board.GetLength(1)).LastOrDefault(y => board[x, y] == 1, -1) + 1).ToArray();

    public int CalculateAggregateHeight(int[,] board) => ColumnHeights(board).Sum();

    public int CalculateBumpiness(int[,] board)
    {
        int[] heights = ColumnHeights(board);
        return Enumerable.Range(0, heights.Length - 1).Sum(x => Math.Abs(heights[x] - heights[x + 1]));
    }

    // Empty cells below their column's highest filled cell
    public int CalculateHoles(int[,] board)
    {
        int[] heights = ColumnHeights(board);
        return Enumerable.Range(0, heights.Length).Sum(x => Enumerable.Range(0, heights[x]).Count(y => board[x, y] == 0));
    }
}
