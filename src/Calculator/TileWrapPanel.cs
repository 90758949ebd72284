/*
 * Places children left to right in a set number of equal-width columns and wraps after each full
 * row. MeasureOverride sizes every child at the column width and adds up the tallest child of each
 * row. ArrangeOverride repeats that walk using the stored DesiredSize values.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Calculator;

// Painel de grade com colunas uniformes e altura ideal de cada linha (UniformGrid
// estica todas as linhas ao altura da maior, o que forca scroll sem necessidade).
internal sealed class TileWrapPanel : Panel
{
    private int columns = 4;

    public int GetColumns()
    {
        return columns;
    }

    /// <summary>
    /// A new count is read only at the next layout pass. A count of zero or less makes every child
    /// start its own row.
    /// </summary>
    public void SetColumns(int value)
    {
        columns = value;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        double totalW = availableSize.Width;
        // Without this, an unbounded width would give infinite columns.
        if (double.IsInfinity(totalW) || totalW <= 0) totalW = 900;
        double cw = totalW / Math.Max(1, GetColumns());
        double totalH = 0, rowMax = 0;
        int col = 0;
        foreach (UIElement child in InternalChildren)
        {
            child.Measure(new Size(cw, availableSize.Height));
            rowMax = Math.Max(rowMax, child.DesiredSize.Height);
            col++;
            if (col >= GetColumns()) { totalH += rowMax; rowMax = 0; col = 0; }
        }
        // Adds the partial last row, so ten children in four columns give rows of 4, 4 and 2.
        if (col > 0) totalH += rowMax;
        return new Size(totalW, totalH);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double cw = finalSize.Width / Math.Max(1, GetColumns());
        double x = 0, y = 0, rowMax = 0;
        int col = 0;
        foreach (UIElement child in InternalChildren)
        {
            rowMax = Math.Max(rowMax, child.DesiredSize.Height);
            // Each child keeps its own desired height, and the next row starts below the tallest
            // child in this one.
            child.Arrange(new Rect(x, y, cw, child.DesiredSize.Height));
            col++;
            x += cw;
            if (col >= GetColumns()) { y += rowMax; rowMax = 0; col = 0; x = 0; }
        }
        return finalSize;
    }
}
