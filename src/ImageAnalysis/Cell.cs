/*
 * Immutable cell position with its CellType; all values are fixed at construction.
 */
namespace LiveView.Logic.ImageAnalysis
{
    public class Cell
    {
        public int X { get; }
        public int Y { get; }
        public CellType Type { get; }

        public Cell(int x, int y, CellType type)
        {
            X = x;
            Y = y;
            Type = type;
        }
    }
}
