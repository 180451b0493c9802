using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
namespace Sidekick;

public static class App
{
    [STAThread]
    public static void Main() => new Application().Run(new MainWindow());
}

/// <summary>
/// One row of the library list. Now and Next are filled in after the row is shown, so they tell
/// the grid when they change.
/// </summary>
public class LibraryRow(Item item, int number) : INotifyPropertyChanged
{
    private string now = "", next = "";
    public Item Item { get; } = item;
    public int Number { get; } = number;
    public string Name => Item.Name;
    public string? Artwork => Item.Artwork;
    public string Now { get => now; set { now = value; Changed(); } }
    public string Next { get => next; set { next = value; Changed(); } }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed([CallerMemberName] string name = "") => PropertyChanged?.Invoke(this, new(name));
}
