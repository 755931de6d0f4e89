/*
 * Arranges Windows Forms controls on a fixed grid of columns and rows and places them inside a
 * parent control. Each control is stored with a top-left cell, a span, an alignment and a fit
 * flag. The cell is either given by the caller or taken from the first free cell in the fill
 * order. refreshGrid widens each column and row to fit the largest single-cell, non-fit control in
 * it, and the sizing methods and apply all call it first. apply then works out either the natural
 * size, centred, or a uniformly scaled size from the column and row factors. It computes each
 * cell's origin, sizes or aligns every control, and adds it to the parent if it is not already
 * there.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MiraRen
{

public class GridLayout
{
    /// <summary>
    /// Copied into each control when it is added, so changing it later leaves controls already in
    /// the grid as they were.
    /// </summary>
    public bool FitToGrid;               //if true, every grid piece MUST be given that amount of room
    public enum DirectionAddedEnum : byte
    {
        LeftToRightUpToDown = 0,
        UpToDownLeftToRight = 1
    };
    public ContentAlignment DefaultAlignment;     //alignment if none specified
    public DirectionAddedEnum DirectionAdded;   //order items are added to the grid automatically
    /// <summary>
    /// The setter overwrites every column and row factor with 1 or 0, so any per-column or per-row
    /// factors must be set after it.
    /// </summary>
    private bool _IsMaximized;                  //can the grid be drawn to fit in more than the minimum available space?
    public bool IsMaximized
    {
        get { return _IsMaximized; }
        set
        {
            _IsMaximized = value;

            if (_IsMaximized)
            {
                SetColumnFactor(1);
                SetRowFactor(1);
            }
            else
            {
                SetColumnFactor(0);
                SetRowFactor(0);
            }
        }
    }

    /// <summary>
    /// Kept in the order controls were added; apply lays them out in this order.
    /// </summary>
    private List<GridControl> controlList;
    private class GridControl
    {
        public int x;
        public int y;
        public int colSpan;
        public int rowSpan;
        public Control thisControl;
        public ContentAlignment alignment;
        public bool fitToGrid;     //fit to grid overrides alignment

        /// <summary>
        /// For an AutoSize Label this is PreferredWidth, the width its text and font need, rather
        /// than its current Width.
        /// </summary>
        public int width
        {
            get
            {
                if (thisControl is Label && (thisControl as Label).AutoSize)
                {
                    return (thisControl as Label).PreferredWidth;
                }
                else
                {
                    return thisControl.Width;
                }
            }
        }

        public int height
        {
            get
            {
                if (thisControl is Label && (thisControl as Label).AutoSize)
                {
                    return (thisControl as Label).PreferredHeight;
                }
                else
                {
                    return thisControl.Height;
                }
            }
        }

        //positions are from 0 - (number of columns or rows - 1)
        public GridControl(int x, int y, ContentAlignment alignment, int colSpan, int rowSpan, Control thisControl, bool fitToGrid, Font desiredFont)
        {
            this.x = x;
            this.y = y;
            this.colSpan = colSpan;
            this.rowSpan = rowSpan;
            this.thisControl = thisControl;
            this.alignment = alignment;
            this.fitToGrid = fitToGrid;

            if (desiredFont != null)
                this.thisControl.Font = desiredFont;
        }
    }

    int numColumns;   //with padding
    int numRows;      //with padding

    /// <summary>
    /// Minimum sizes in pixels; they start at 0 and refreshGrid only ever raises them.
    /// </summary>
    int[] columnWidths;
    int[] rowHeights;
    /// <summary>
    /// A factor of 0 keeps that column or row at its fixed size; a non-zero factor scales it by
    /// factor times the shared multiplier when the grid is maximized.
    /// </summary>
    double[] columnFactors;
    double[] rowFactors;
    Dictionary<int, int> cellWidths;
    Dictionary<int, int> cellHeights;

    public int VerticalPadding { get; set; }
    public int HorizontalPadding { get; set; }
    public int Padding { set { VerticalPadding = value; HorizontalPadding = value; } }

    public int VerticalMargin { get; set; }
    public int HorizontalMargin { get; set; }
    public int Margin { set { VerticalMargin = value; HorizontalMargin = value; } }

    public Font PreferredFont;


    /// <summary>
    /// Row-major key: column 2 of row 1 in a 4-column grid maps to 1 * 4 + 2 = 6.
    /// </summary>
    private void SetCellWidth(int columnIndex, int rowIndex, int width)
    {
        cellWidths[rowIndex * numColumns + columnIndex] = width;
    }
    private void SetCellHeight(int columnIndex, int rowIndex, int height)
    {
        cellHeights[rowIndex * numColumns + columnIndex] = height;
    }

    /// <summary>
    /// Because refreshGrid only grows widths, a value set here acts as a lower bound rather than an
    /// exact width.
    /// </summary>
    public void SetColumnWidth(int columnIndex, int columnWidth)
    {
        columnWidths[columnIndex] = columnWidth;
    }

    public void SetColumnWidth(int columnWidth)
    {
        for (int i = 0; i < columnWidths.Length; i++)
        {
            columnWidths[i] = columnWidth;
        }
    }

    public void SetRowHeight(int rowIndex, int rowHeight)
    {
        rowHeights[rowIndex] = rowHeight;
    }

    public void SetRowHeight(int rowHeight)
    {
        for (int i = 0; i < rowHeights.Length; i++)
        {
            rowHeights[i] = rowHeight;
        }
    }


    /// <summary>
    /// With the same base width, a column with factor 2 grows twice as much as one with factor 1
    /// when maximized.
    /// </summary>
    public void SetColumnFactor(int columnIndex, int factor)
    {
        columnFactors[columnIndex] = factor;
    }

    public void SetColumnFactor(int factor)
    {
        for (int i = 0; i < columnFactors.Length; i++)
        {
            columnFactors[i] = factor;
        }
    }

    public void SetRowFactor(int rowIndex, int factor)
    {
        rowFactors[rowIndex] = factor;
    }

    public void SetRowFactor(int factor)
    {
        for (int i = 0; i < rowFactors.Length; i++)
        {
            rowFactors[i] = factor;
        }
    }

    /// <summary>
    /// Only forgets the registered controls; grown column widths and row heights keep their values,
    /// and the controls stay in any parent they were added to.
    /// </summary>
    public void Clear()
    {
        controlList.Clear();
    }


    private GridLayout()
    {
        DefaultAlignment = ContentAlignment.MiddleCenter;
        DirectionAdded = DirectionAddedEnum.LeftToRightUpToDown;
        controlList = new List<GridControl>();
        Padding = 0;
        Margin = 0;
    }

    /// <summary>
    /// The arrays are sized once here, so the grid's dimensions are fixed for the object's
    /// lifetime. Widths and heights start at 0 and factors at 0, which matches IsMaximized being
    /// false.
    /// </summary>
    public GridLayout(int numColumns, int numRows, bool fitToGrid = false, Font preferredFont = null)
        : this()
    {
        this.numColumns = numColumns;
        this.numRows = numRows;
        this.FitToGrid = fitToGrid;
        this.PreferredFont = preferredFont;

        cellWidths = new Dictionary<int, int>();
        cellHeights = new Dictionary<int, int>();

        columnWidths = new int[numColumns];
        rowHeights = new int[numRows];
        columnFactors = new double[numColumns];
        rowFactors = new double[numRows];

        SetColumnWidth(0);
        SetRowHeight(0);
    }

    public bool addControl(Control addMe)
    {
        return addControl(addMe, DefaultAlignment);
    }

    /// <summary>
    /// Scans cells in fill order and takes the first one that no control starts at. With 3 columns
    /// in LeftToRightUpToDown and (0,0) and (1,0) taken, the control goes to x=2, y=0, and the next
    /// one goes to (0,1). Only each control's top-left cell counts as taken, so a cell covered only
    /// by another control's span is treated as free. Returns false when every cell is taken.
    /// </summary>
    public bool addControl(Control addMe, ContentAlignment alignment)
    {
        bool emptyCell = true;
        int numItems1Max;
        int numItems2Max;

        //set these properly
        if (DirectionAdded == DirectionAddedEnum.LeftToRightUpToDown)
        {
            numItems1Max = numRows;
            numItems2Max = numColumns;
        }
        else
        {
            numItems1Max = numColumns;
            numItems2Max = numRows;
        }

        // i is the row and j the column in LeftToRightUpToDown, and the other way round in
        // UpToDownLeftToRight.
        for (int i = 0; i < numItems1Max; i++)   //same as column if DirectionAdded is UpToDownLeftToRight
            for (int j = 0; j < numItems2Max; j++)  //same as row if DirectionAdded is UpToDownLeftToRight
            {
                int rowIndex;
                int colIndex;

                //set these properly
                if (DirectionAdded == DirectionAddedEnum.LeftToRightUpToDown)
                {
                    rowIndex = i;
                    colIndex = j;
                }
                else
                {
                    rowIndex = j;
                    colIndex = i;
                }

                emptyCell = true;
                foreach (GridControl g in controlList)    //check in order added
                {
                    if (g.x == colIndex && g.y == rowIndex)
                        emptyCell = false;
                }

                if (emptyCell)
                {
                    controlList.Add(new GridControl(colIndex, rowIndex, alignment, 1, 1, addMe, FitToGrid, PreferredFont));
                    return true;
                }
            }

        return false;
    }

    public bool addControl(Control addMe, int x, int y, int spanCols = 1, int spanRows = 1)
    {
        return addControl(addMe, x, y, DefaultAlignment, spanCols, spanRows);
    }

    /// <summary>
    /// Coordinates and spans are stored as given, and the grid-wide FitToGrid value is used.
    /// </summary>
    public bool addControl(Control addMe, int x, int y, ContentAlignment alignment, int spanCols = 1, int spanRows = 1)
    {
        controlList.Add(new GridControl(x, y, alignment, spanCols, spanRows, addMe, FitToGrid, PreferredFont));
        return true;
    }

    /// <summary>
    /// The fitToGrid argument replaces the grid-wide FitToGrid value for this control only; note
    /// that alignment comes before x and y here.
    /// </summary>
    public bool addControl(Control addMe, ContentAlignment alignment, int x, int y, bool fitToGrid, int gridWidth = 1, int gridHeight = 1)
    {
        controlList.Add(new GridControl(x, y, alignment, gridWidth, gridHeight, addMe, fitToGrid, PreferredFont));
        return true;
    }

    /// <summary>
    /// Only controls that span one cell and are not fit-to-grid raise sizes, so a spanning
    /// control's own size never widens its columns. Sizes never shrink, so removing or shrinking a
    /// control does not reduce them.
    /// </summary>
    public void refreshGrid()
    {
        //column constraints
        foreach (GridControl g in controlList)
        {
            if (g.fitToGrid == false && g.colSpan == 1 && columnWidths[g.x] < g.width)
            {
                columnWidths[g.x] = g.width;
            }
        }

        foreach (GridControl g in controlList)
        {
            if (g.fitToGrid == false && g.rowSpan == 1 && rowHeights[g.y] < g.height)
            {
                rowHeights[g.y] = g.height;
            }
        }
    }

    /// <summary>
    /// With widths 50, 60 and 40, padding 5 and margin 10: 5 * 2 + 10 * 2 + 150 = 180.
    /// </summary>
    public int getMinimumWidth()
    {
        refreshGrid();

        //add in the padding
        int minWidth = HorizontalPadding * (numColumns - 1) + HorizontalMargin * 2;
        foreach (int i in columnWidths)
        {
            minWidth += i;
        }
        return minWidth;
    }

    public int getMinimumHeight()
    {
        refreshGrid();

        //add in the padding
        int minHeight = VerticalPadding * (numRows - 1) + VerticalMargin * 2;
        foreach (int i in rowHeights)
        {
            minHeight += i;
        }
        return minHeight;
    }

    public Size getMinimumSize()
    {
        return new Size(getMinimumWidth(), getMinimumHeight());
    }

    /// <summary>
    /// Fixed columns (factor 0) add their plain width. Factor columns add width times factor, and
    /// margins and padding are added to the same scalable total. The multiplier is the space left
    /// after fixed sizes divided by that total. The smaller of the width and height multipliers is
    /// used so both directions fit and scale evenly. For example, take width 400, one fixed column
    /// of 100, one factor-1 column of 100, margin 10 and padding 0. The scalable total is 20 + 100
    /// = 120 and the multiplier is 300 / 120 = 2.5. If the height allows 3, 2.5 is used and width =
    /// (int)(2.5 * 120 + 100) = 400.
    /// </summary>
    private void getMaximumSize(Rectangle areaToFill, out int width, out int height, out double factor)
    {
        refreshGrid();

        int totalSizeFixed = 0;
        int totalSeenHeightFixed = 0;

        double totalSizeFactor = HorizontalMargin * 2 + HorizontalPadding * (numColumns - 1);
        double totalSeenHeightFactor = VerticalMargin * 2 + VerticalPadding * (numRows - 1);

        for (int i = 0; i < columnFactors.Length; i++)
        {
            if (columnFactors[i] == 0)
                totalSizeFixed += columnWidths[i];
            else
                totalSizeFactor += ((double)columnWidths[i] * (double)columnFactors[i]);
        }
        for (int i = 0; i < rowFactors.Length; i++)
        {
            if (rowFactors[i] == 0)
                totalSeenHeightFixed += rowHeights[i];
            else
                totalSeenHeightFactor += ((double)rowHeights[i] * (double)rowFactors[i]);
        }

        double widthMultipler = (double)(areaToFill.Width - totalSizeFixed) / totalSizeFactor;
        double heightMultiplier = (double)(areaToFill.Height - totalSeenHeightFixed) / totalSeenHeightFactor;

        factor = widthMultipler > heightMultiplier ? heightMultiplier : widthMultipler;

        width = (int)(factor * totalSizeFactor + totalSizeFixed);
        height = (int)(factor * totalSeenHeightFactor + totalSeenHeightFixed);
    }

    public Size getMaximumSize(Rectangle areaToFill)
    {
        int width, height;
        double factor;
        getMaximumSize(areaToFill, out width, out height, out factor);

        return new Size(width, height);
    }

    /// <summary>
    /// A default (empty) rectangle means the parent's whole client area. When not maximized, the
    /// method returns false without moving anything if the area is smaller than the minimum size;
    /// the maximized path always goes on to lay out.
    /// </summary>
    public bool apply(Control applyToMe, Rectangle areaToFill = default(Rectangle))
    {
        if (areaToFill.IsEmpty)
            areaToFill = applyToMe.ClientRectangle;

        int minWidth;
        int minHeight;
        double factor;
        int startX, startY;

        if (!IsMaximized)
        {
            minWidth = getMinimumWidth();
            minHeight = getMinimumHeight();
            factor = 1;

            if (areaToFill.Width < minWidth || areaToFill.Height < minHeight)
                return false;

            // The cast applies to the whole difference before halving, so the grid is centred with
            // integer rounding. The margin is added here because the column offsets below include
            // only padding.
            startX = (int)(areaToFill.Width - minWidth * factor) / 2 + areaToFill.Left + HorizontalMargin;
            startY = (int)(areaToFill.Height - minHeight * factor) / 2 + areaToFill.Top + VerticalMargin;
        }
        else
        {
            // Here minWidth and minHeight hold the scaled total size, and factor is the shared
            // multiplier.
            getMaximumSize(areaToFill, out minWidth, out minHeight, out factor);

            // Margins are scaled by factor here, just as padding is scaled in the offsets below.
            startX = (int)((areaToFill.Width - minWidth) / 2 + areaToFill.Left + HorizontalMargin * factor);
            startY = (int)((areaToFill.Height - minHeight) / 2 + areaToFill.Top + VerticalMargin * factor);
        }

        // Left edge of each column and top edge of each row in parent coordinates. Each step adds
        // the cell size, scaled when its factor is non-zero, plus padding times factor (factor is
        // 1 in the unscaled path). With startX 20, widths 50 and 60 and padding 5, the columns
        // start at 20 and 75.
        int[] processDeltaXArr = new int[numColumns];
        int[] processDeltaYArr = new int[numRows];

        for (int i = 0, nextX = startX; i < numColumns; i++)
        {
            processDeltaXArr[i] = nextX;

            if (columnFactors[i] == 0)
                nextX += (int)((double)columnWidths[i] + (double)HorizontalPadding * factor);
            else
                nextX += (int)((double)columnWidths[i] * (double)columnFactors[i] * factor + (double)HorizontalPadding * factor);
        }

        for (int i = 0, nextY = startY; i < numRows; i++)
        {
            processDeltaYArr[i] = nextY;

            if (rowFactors[i] == 0)
                nextY += (int)((double)rowHeights[i] + (double)VerticalPadding * factor);
            else
                nextY += (int)((double)rowHeights[i] * (double)rowFactors[i] * factor + (double)VerticalPadding * factor);
        }

        // The span size is the padding between the covered cells plus each covered cell's size.
        // With two columns of 50 and 60, padding 5 and factor 1: 5 + 110 = 115.
        foreach (GridControl p in controlList)
        {
            int width = (int)((double)(p.colSpan - 1) * (double)HorizontalPadding * factor);
            for (int i = 0; i < p.colSpan; i++)
            {
                if (columnFactors[i + p.x] == 0)
                    width += columnWidths[i + p.x];
                else
                    width += (int)((double)columnWidths[i + p.x] * factor * columnFactors[i + p.x]);
            }

            int height = (int)((double)(p.rowSpan - 1) * (double)VerticalPadding * factor);
            for (int i = 0; i < p.rowSpan; i++)
            {
                if (rowFactors[i + p.y] == 0)
                    height += rowHeights[i + p.y];
                else
                    height += (int)((double)rowHeights[i + p.y] * factor * rowFactors[i + p.y]);
            }

            // Fit controls are resized to the whole span and anchored at its top-left cell.
            if (p.fitToGrid)
            {
                p.thisControl.Width = width;
                p.thisControl.Height = height;
                p.thisControl.Left = processDeltaXArr[p.x];
                p.thisControl.Top = processDeltaYArr[p.y];
            }
            else
            {
                //horizontal alignment
                if (p.alignment == ContentAlignment.BottomLeft ||
                    p.alignment == ContentAlignment.MiddleLeft ||
                    p.alignment == ContentAlignment.TopLeft)
                {
                    //horizontal left
                    p.thisControl.Left = processDeltaXArr[p.x];
                }
                else if (p.alignment == ContentAlignment.BottomCenter ||
                        p.alignment == ContentAlignment.MiddleCenter ||
                        p.alignment == ContentAlignment.TopCenter)
                {
                    //horizontal center
                    p.thisControl.Left = processDeltaXArr[p.x] + (width - p.width) / 2;
                }
                else
                {
                    //horizontal right
                    p.thisControl.Left = processDeltaXArr[p.x] + width - p.width;
                }
            }

            //vertical alignment
            if (p.alignment == ContentAlignment.TopCenter ||
                p.alignment == ContentAlignment.TopLeft ||
                p.alignment == ContentAlignment.TopRight)
            {
                //vertical up
                p.thisControl.Top = processDeltaYArr[p.y];
            }
            else if (p.alignment == ContentAlignment.MiddleCenter ||
                    p.alignment == ContentAlignment.MiddleLeft ||
                    p.alignment == ContentAlignment.MiddleRight)
            {
                //vertical center
                p.thisControl.Top = processDeltaYArr[p.y] + (height - p.height) / 2;
            }
            else
            {
                //vertical down
                p.thisControl.Top = processDeltaYArr[p.y] + height - p.height;
            }

            // A control is added only if it is not already a child, so repeated apply calls just
            // move and resize it.
            if (applyToMe.Controls.IndexOf(p.thisControl) == -1)
            {
                applyToMe.Controls.Add(p.thisControl);
            }
        }
        return true;
    }
}
}
