/*
 * Holds one plotted series: its name, color, visibility, values, and fill and smoothing flags,
 * plus cached drawing objects.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SysInfoWpf.Controls
{
    public sealed class ChartSeries
    {
        public string Name;
        Color _color;
        public Color Color
        {
            get => _color;
            // A new color drops the cached brush, pen and fill so they are rebuilt from it;
            // setting the same color keeps them.
            set { if (_color == value) return; _color = value; BrushCache = null; PenCache = null; FillCache = null; }
        }
        public bool Visible = true;
        public List<double> Values = new();
        public bool Fill;
        public bool Smooth = true;
        internal Brush BrushCache, FillCache;
        internal Pen PenCache;
    }
}
