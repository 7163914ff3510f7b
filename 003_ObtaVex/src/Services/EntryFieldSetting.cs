/*
 * Holds one configurable entry field or grid column: its key, label, visibility, tab stop, tab
 * order and width. New instances start visible and tab-stopped.
 */
namespace ObtaVex.Services;

public class EntryFieldSetting
{
  public string Key { get; set; } = string.Empty;
  public string Label { get; set; } = string.Empty;
  public bool   IsVisible { get; set; } = true;
  public bool   TabStop { get; set; } = true;

  public EntryFieldSetting()
  {
  }

  public EntryFieldSetting(string key, string label, int tabOrder, int width)
  {
    Key = key;
    Label = label;
    TabOrder = tabOrder;
    Width = width;
  }

  public int    TabOrder { get; set; }
  
  public int    Width { get; set; }
}
