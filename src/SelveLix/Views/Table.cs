/*
 * Builds a table from a column list: a header row with a divider, docked above a ListBox whose
 * item template builds one grid per item. The header and rows share one grid-building routine, so
 * headers line up with cells. Each column gives a header, a width, a text getter, an optional
 * monospace flag and an optional brush-key getter. The widest column becomes a star column taking
 * the leftover space, and the rest keep fixed widths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Automation;
using Avalonia.Layout;
using SelveLix.Foundation;

namespace SelveLix.Views;

/// <summary>
/// One row per item, the same columns for each. The widest column stretches into the space
/// the others leave.
/// </summary>
internal sealed class Table<T> : DockPanel where T : class
{
    public sealed record Column(
        string Header, double Width, Func<T, string> Text,
        bool Monospace = false, Func<T, string>? BrushKey = null);

    private readonly IReadOnlyList<Column> _columns;
    public ListBox List { get; }

    public Table(IReadOnlyList<Column> columns, double height, SelectionMode selection = SelectionMode.Single)
    {
        _columns = columns;
        // The header goes through the same Cells routine as rows, so it gets identical column
        // definitions.
        var header = Cells(columns.Select(c => HeaderCell(c.Header)).ToList());
        header.Margin = new Thickness(9, 0, 9, 4);
        var divider = new Border { Height = 1 };
        divider.Brush(Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");
        var top = new StackPanel
        {
            Children =
            {
                header,
                divider,
            },
        };
        SetDock(top, Dock.Top);
        Children.Add(top);

        List = new ListBox { Background = Brushes.Transparent, Height = height, SelectionMode = selection };
        List.Classes.Add("table");
        // A null item gets an empty text block instead of a row.
        List.ItemTemplate = new FuncDataTemplate<T>((item, _) => item is null ? new TextBlock() : RowFor(item));
        // Without horizontal scrolling the list is bound to the visible width, so the star column
        // shrinks and cells trim with an ellipsis instead of scrolling.
        ScrollViewer.SetHorizontalScrollBarVisibility(List, ScrollBarVisibility.Disabled);
        Children.Add(List);
    }

    public IEnumerable<T> Items
    {
        // Yields null when nothing is set or the source is not an IEnumerable of T.
        get => List.ItemsSource as IEnumerable<T>;
        set => List.ItemsSource = value;
    }

    /// <summary>
    /// Empty when SelectedItems is null; items not of type T are dropped.
    /// </summary>
    public IEnumerable<T> Selected => List.SelectedItems?.OfType<T>() ?? [];

    private static TextBlock HeaderCell(string text)
    {
        var cell = new TextBlock
        {
            Text = text, FontSize = 12, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        cell.Margin = new Thickness(0, 0, 8, 0);
        cell.Brush(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return cell;
    }

    private Grid RowFor(T item)
    {
        var cells = _columns.Select(column =>
        {
            var value = column.Text(item);
            var cell = new TextBlock { Text = value, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 13 };
            cell.Margin = new Thickness(0, 0, 8, 0);
            if (column.Monospace) cell.FontFamily = Ui.Monospace;
            // A brush is applied only when the column has a BrushKey getter and it returns
            // non-null.
            if (column.BrushKey?.Invoke(item) is { } key) cell.Brush(TextBlock.ForegroundProperty, key);
            if (value.Length > 0) ToolTip.SetTip(cell, value);
            return cell;
        }).ToList();
        var grid = Cells(cells);
        // Empty values are skipped, so texts "a", "" and "c" read as "a, c"; each column's getter
        // runs again here.
        AutomationProperties.SetName(
            grid, string.Join(", ", _columns.Select(c => c.Text(item)).Where(t => t.Length > 0)));
        return grid;
    }

    /// <summary>
    /// One star column takes whatever the fixed ones leave. The widest column carries the
    /// elasticity and keeps a floor of at most 120.
    /// </summary>
    private Grid Cells(IReadOnlyList<Control> cells)
    {
        var grid = new Grid();
        var stretch = 0;
        // Ties keep the earliest column: widths 80, 200, 200 pick index 1.
        for (int i = 1; i < _columns.Count; i++) if (_columns[i].Width > _columns[stretch].Width) stretch = i;
        for (int i = 0; i < _columns.Count; i++)
        {
            // The floor is capped at 120: a 300-wide stretch column may shrink to 120, a 90-wide
            // one only to 90.
            grid.ColumnDefinitions.Add(i == stretch
                ? new ColumnDefinition(new GridLength(1, GridUnitType.Star)) { MinWidth = Math.Min(_columns[i].Width, 120) }
                : new ColumnDefinition(new GridLength(_columns[i].Width)));
            // Cells are indexed by column position, so the list must hold at least one control per
            // column.
            cells[i].VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(cells[i], i);
            grid.Children.Add(cells[i]);
        }
        return grid;
    }
}
