using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace CyteRo.source.recipe.common.beans
{
  /// <summary>
  /// Node of the recipe tree: a folder (category, source, ...) or a recipe. Folders set up their own
  /// Children; a recipe leaves them null.
  /// </summary>
  public abstract class RecipeTreeComposite : INotifyPropertyChanged
  {
    private string _text;
    private bool _isExpanded;
    private bool _isSelected;
    private bool _isInEditMode;
    private string _originalText;

    public event PropertyChangedEventHandler PropertyChanged;

    //
    // Name of corresponding entity.
    public abstract string EntityName { get; }

    public string ID { get; set; }
    public RecipeTreeComposite Parent { get; set; }
    public ObservableCollection<RecipeTreeComposite> Children { get; set; }

    //
    // The TreeViewItem that shows this node, recorded when its template loads.
    public object Container { get; set; }

    public string Text
    {
      get { return _text; }
      set
      {
        if (_text != value)
        {
          _text = value;
          NotifyPropertyChanged("Text");
        }
      }
    }

    public bool IsExpanded
    {
      get { return _isExpanded; }
      set
      {
        if (_isExpanded != value)
        {
          _isExpanded = value;
          NotifyPropertyChanged("IsExpanded");
        }
      }
    }

    public bool IsSelected
    {
      get { return _isSelected; }
      set
      {
        if (_isSelected != value)
        {
          _isSelected = value;
          NotifyPropertyChanged("IsSelected");
        }
      }
    }

    public bool IsInEditMode
    {
      get { return _isInEditMode; }
      set
      {
        if (_isInEditMode != value)
        {
          _isInEditMode = value;
          NotifyPropertyChanged("IsInEditMode");
        }
      }
    }

    public void BeginEdit()
    {
      _originalText = Text;
      IsInEditMode = true;
    }

    public void CommitEdit()
    {
      _originalText = Text;
      IsInEditMode = false;
    }

    public void CancelEdit()
    {
      Text = _originalText;
      IsInEditMode = false;
    }

    //
    // A shallow copy of the same type with the same ID, text and parent, for showing the node a
    // second time (for example as a combo box item).
    public RecipeTreeComposite Clone()
    {
      RecipeTreeComposite clone = (RecipeTreeComposite)MemberwiseClone();
      clone.PropertyChanged = null;
      clone.Container = null;
      return clone;
    }

    //
    // Nodes rebuilt from the database are new objects, so they are matched by type and ID.
    public bool IsEqualTypeAndID(RecipeTreeComposite other)
    {
      return other != null && other.GetType() == GetType() && String.Equals(other.ID, ID);
    }

    protected void NotifyPropertyChanged(String propertyName)
    {
      PropertyChangedEventHandler handler = PropertyChanged;
      if (handler != null)
      {
        handler(this, new PropertyChangedEventArgs(propertyName));
      }
    }
  }
}
