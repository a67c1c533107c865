/*
 * Declares three small value records nested in MainWindow, each filled by a constructor that
 * copies its arguments into same-named properties. As record structs, they compare by value over
 * all stored properties and are copied on assignment.
 */
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Public and readonly, so it can be handed outside the window and no property changes after
    /// construction.
    /// </summary>
    public readonly record struct MeterPace
    {
        public MeterPace(bool Smooth, bool Sampling, int Milliseconds)
        {
            this.Smooth = Smooth;
            this.Sampling = Sampling;
            this.Milliseconds = Milliseconds;
        }

        public bool Smooth { get; }

        public bool Sampling { get; }

        public int Milliseconds { get; }
    }

    private readonly record struct Place
    {
        public Place(string Where, double? Down)
        {
            this.Where = Where;
            this.Down = Down;
        }

        public string Where { get; }

        /// <summary>
        /// Nullable, so a Place can carry no value here; a default Place also has Where null.
        /// </summary>
        public double? Down { get; }
    }

    /// <summary>
    /// Not readonly: Grown and Width have setters while the other four are fixed at construction,
    /// and since it is a struct, setting them on a copy leaves the original unchanged.
    /// </summary>
    private record struct HistoryGrowth
    {
        public HistoryGrowth(
            double Grown,
            double Width,
            double Before,
            double Spare,
            PixelPoint From,
            PixelPoint? To
        )
        {
            this.Grown = Grown;
            this.Width = Width;
            this.Before = Before;
            this.Spare = Spare;
            this.From = From;
            this.To = To;
        }

        public double Grown { get; set; }

        public double Width { get; set; }

        public double Before { get; }

        public double Spare { get; }

        public PixelPoint From { get; }

        /// <summary>
        /// Unlike From, this end point may be absent.
        /// </summary>
        public PixelPoint? To { get; }
    }
}
