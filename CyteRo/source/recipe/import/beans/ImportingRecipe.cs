/*
 * Adds import-only state to a Recipe: the category and source text as read from the file, plus
 * Selected, Success and Message, whose setters raise NotifyPropertyChanged only when the value
 * actually changes.
 */
using CyteRo.source.recipe.common.beans;

namespace CyteRo.source.recipe.import.beans {
  public class ImportingRecipe : Recipe {

    private bool _selected;
    private bool _success;
    private string _message;

    /// <summary>
    /// Plain auto-properties; changes to these raise no notification.
    /// </summary>
    public string ImportFullCategory { get; set; }
    public string ImportFullSource { get; set; }
    public bool Selected {
      get { return _selected; }
      set {
        if (_selected != value) {
          _selected = value;
          NotifyPropertyChanged("Selected");
        }
      }
    }
    public bool Success {
      get { return _success; }
      set {
        if (_success != value) {
          _success = value;
          NotifyPropertyChanged("Success");
        }
      }
    }
    public string Message {
      get { return _message; }
      set {
        if (_message != value) {
          _message = value;
          NotifyPropertyChanged("Message");
        }
      }
    }
  }
}
