/*
 * A leaf node of the recipe tree, with entity name "Recipe", that carries a photo flag, a bitmap
 * photo and the folder path without the recipe name. HasPhoto and FolderName raise PropertyChanged
 * only when the value actually changes.
 */
using System.Windows.Media.Imaging;

namespace CyteRo.source.recipe.common.beans
{
  public class RecipeItem : RecipeTreeComposite
  {
    private bool _hasPhoto;
    private BitmapSource _photo;
    private string _folderName;

    //
    // Constructor.
    public RecipeItem()
    {
    }

    public override string EntityName
    {
      get { return "Recipe"; }
    }

    public RecipeItem(string text)
    {
      this.Text = text;
    }

    public bool HasPhoto
    {
      get
      {
        return _hasPhoto;
      }

      set
      {
        if (_hasPhoto != value)
        {
          _hasPhoto = value;
          NotifyPropertyChanged("HasPhoto");
        }
      }
    }

    public BitmapSource Photo
    {
      get
      {
        return _photo;
      }

      set
      {
        // There is no equality check here, so reassigning the same bitmap still raises
        // PropertyChanged.
        _photo = value;
        NotifyPropertyChanged("Photo");
      }
    }

    // The folder/path of the recipe without the name.
    public string FolderName
    {
      get
      {
        return _folderName;
      }

      set
      {
        if (_folderName != value)
        {
          _folderName = value;
          NotifyPropertyChanged("FolderName");
        }
      }
    }
  }
}
