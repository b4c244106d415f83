using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[System.Serializable]
public class BlockShape
{
    public string shapeName;
    [Tooltip("Cells of the shape, as offsets from its bottom-left")]
    public Vector2Int[] cells;

    public BlockShape(string shapeName, params Vector2Int[] cells)
    {
        this.shapeName = shapeName;
        this.cells = cells;
    }

    /// <summary>
    /// Cells run column by column, so a 2x2 square is (0,0), (0,1), (1,0), (1,1); the corner turns
    /// drop one cell by this index.
    /// </summary>
    static BlockShape Rectangle(string shapeName, int width, int height) =>
        new BlockShape(shapeName, (from x in Enumerable.Range(0, width) from y in Enumerable.Range(0, height) select new Vector2Int(x, y)).ToArray());

    public static List<BlockShape> GetStandardShapes()
    {
        // The corner loop reads shapes[1] as Square2x2, so this order must stay.
        var shapes = new List<BlockShape> { Rectangle("Single", 1, 1), Rectangle("Square2x2", 2, 2), Rectangle("Square3x3", 3, 3) };
        for (int length = 2; length <= 5; length++) {
            shapes.Add(Rectangle($"Line{length}H", length, 1));
            shapes.Add(Rectangle($"Line{length}V", 1, length));
        }
        // The three-cell corner in its four turns: the 2x2 square less one cell
        for (int turn = 0; turn < 4; turn++) shapes.Add(new BlockShape($"Corner{turn}", shapes[1].cells.Where((cell, i) => i != turn).ToArray()));
        // 3 squares, 8 lines and 4 corners make 15 shapes.
        return shapes;
    }
}
