// Stand-in for the Microcharts and Microcharts.Forms packages (not served in the version the app
// is written for): the chart models the app sets, and a ChartView that holds its chart. Drawing
// is a renderer's work and is not rebuilt: the view draws nothing.
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace Microcharts
{
    public enum Orientation { Horizontal, Vertical }

    public enum LineMode { Straight }

    public class Entry
    {
        public Entry(float value)
        {
            Value = value;
        }

        public float Value { get; }
        public string Label { get; set; }
        public string ValueLabel { get; set; }
        public SKColor Color { get; set; }
    }

    public abstract class Chart
    {
        /// <summary>Starts null: the app uses null to tell the first draw.</summary>
        public IEnumerable<Entry> Entries { get; set; }
        public float LabelTextSize { get; set; }
        public float MaxValue { get; set; }
        public TimeSpan AnimationDuration { get; set; }
        public Orientation LabelOrientation { get; set; }
        public Orientation ValueLabelOrientation { get; set; }
    }

    public class LineChart : Chart
    {
        public LineMode LineMode { get; set; }
        public float LineSize { get; set; }
        public float PointSize { get; set; }
    }

    public class BarChart : Chart
    {
    }
}

namespace Microcharts.Forms
{
    public class ChartView : Xamarin.Forms.View
    {
        public Chart Chart { get; set; }
    }
}
