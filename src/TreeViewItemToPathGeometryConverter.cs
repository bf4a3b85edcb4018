/*
 * Builds the dotted connector lines drawn beside a TreeViewItem as a PathGeometry. Each depth
 * level owns a 19-unit-wide column with its vertical line at x 9 to 10, and each row is 24 units
 * high with the horizontal stub at y 12 to 13. Ancestor columns get a full-height line unless that
 * ancestor is the last child of its parent. The item's own column gets a vertical line sized by
 * its sibling position, plus a stub toward the item. Every line is made of separate 1 by 1 squares
 * two units apart, which gives the dotted look.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Galbemex.UI.WPF
{
    public class TreeViewItemToPathGeometryConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            TreeViewItem tvi = value as TreeViewItem;
            if (tvi == null)
            {
                return Binding.DoNothing;
            }

            int maxSubLevel = tvi.GetSubLevel();

            PathGeometry myGeometry = new PathGeometry();
            Dictionary<int, bool> parentLastSiblingStatus = tvi.GetParentLastSiblingStatus();

            // Levels below maxSubLevel are ancestor columns, looked up in the dictionary whose
            // keys 0 through depth minus one match exactly these levels; the final pass draws the
            // item's own column.
            for(int subLev = 0; subLev <= maxSubLevel; subLev++ )
            {
                if(subLev < maxSubLevel)
                {
                    if(!parentLastSiblingStatus[subLev])
                    {
                        CalculateFigureForParentLevels(subLev).ForEach(figure => myGeometry.Figures.Add(figure));
                    }
                }
                else
                {
                    // The only-sibling test comes first because such an item is also first and
                    // last. Its line stops at 14, as does the last sibling's, so nothing continues
                    // below the final child.
                    if (tvi.IsOnlySibling())
                    {
                        CalculateVerticalFigureForOnlySiblingWithoutSubItems(subLev).ForEach(figure => myGeometry.Figures.Add(figure));
                    }
                    else if(tvi.IsFirstSibling())
                    {
                        CalculateVerticalFigureForFirstSiblingWithoutSubItems(subLev).ForEach(figure => myGeometry.Figures.Add(figure));
                    }
                    else if (tvi.IsLastSibling())
                    {
                        CalculateVerticalFigureForLastSiblingWithoutSubItems(subLev).ForEach(figure => myGeometry.Figures.Add(figure));
                    }
                    else
                    {
                        CalculateVerticalFigureForOtherSiblingsWithoutSubItems(subLev).ForEach(figure => myGeometry.Figures.Add(figure));
                    }
                    CalculateHorizontalFigureForSiblingsWithoutSubItems(subLev).ForEach(figure => myGeometry.Figures.Add(figure));
                }
            }
            return myGeometry;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Binding.DoNothing;
        }

        private PathFigure GetPathFigure(int startX, int endX, int startY, int endY)
        {
            PathFigure myPath = new PathFigure() { StartPoint = new Point(startX, startY) };

            // Traces the rectangle corners in order; the segment is not stroked, so each square
            // shows only through the Path's fill.
            Point[] pointArray = new Point[3] { new Point(endX, startY), new Point(endX, endY), new Point(startX, endY) };

            myPath.Segments.Add(
                    new PolyLineSegment(new PointCollection(pointArray), false));

            return myPath;
        }

        private List<PathFigure> GetPathFigures(int startX, int endX, int startY, int endY, bool bHorizontal)
        {
            List<PathFigure> figures = new List<PathFigure>();

            if(bHorizontal)
            {
                // Steps by two so each one-unit square leaves a one-unit gap. A vertical run from
                // 0 to 24 yields squares at y 0, 2, ..., 22, twelve in all, and the stub from 11
                // to 19 at level 0 yields squares at x 11, 13, 15 and 17.
                for (int x = startX; x + 1 < endX; x += 2)
                {
                    figures.Add(GetPathFigure(x, x + 1, startY, endY));
                }
            }
            else
            {
                for(int y = startY; y + 1 < endY; y += 2)
                {
                    figures.Add(GetPathFigure(startX, endX, y, y + 1));
                }
            }

            return figures;
        }

        private List<PathFigure> CalculateFigureForParentLevels(int parentLevel)
        {
            //for each line with height of 24 and width of 1 at the 10th of the nodeWidth (19)

            return GetPathFigures(parentLevel * 19 + 9, parentLevel * 19 + 10, 0, 24, false);
        }

        private List<PathFigure> CalculateVerticalFigureForOnlySiblingWithoutSubItems(int curLevel)
        {
            // A top-level item starts at the row's middle, 12, so no line rises above the tree's
            // first row; deeper items start at 0 to join the parent's line.
            return GetPathFigures(curLevel * 19 + 9, curLevel * 19 + 10, curLevel == 0 ? 12 : 0, 14, false);
        }

        private List<PathFigure> CalculateVerticalFigureForFirstSiblingWithoutSubItems(int curLevel)
        {
            return GetPathFigures(curLevel * 19 + 9, curLevel * 19 + 10, curLevel == 0 ? 12 : 0, 24, false);
        }

        private List<PathFigure> CalculateVerticalFigureForLastSiblingWithoutSubItems(int curLevel)
        {
            //for each line with height of 14 and width of 1 at the 10th of the nodeWidth (19)

            return GetPathFigures(curLevel * 19 + 9, curLevel * 19 + 10, 0, 14, false);
        }

        private List<PathFigure> CalculateVerticalFigureForOtherSiblingsWithoutSubItems(int curLevel)
        {
            return GetPathFigures(curLevel * 19 + 9, curLevel * 19 + 10, 0, 24, false);
        }

        private List<PathFigure> CalculateHorizontalFigureForSiblingsWithoutSubItems(int curLevel)
        {
            //for each line with height of 1 and width 8 beginning with 11
            //to satisfy the blank line between the nodes and 
            //the following node
            return GetPathFigures(curLevel * 19 + 11, curLevel * 19 + 19, 12, 13, true);
        }
    }
}
