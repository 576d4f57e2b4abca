/*
 * Holds one recipe's editable data as a bindable object: each setter stores its value and raises
 * PropertyChanged for itself and for any derived Has* flag, so bound views refresh. Prep, cook and
 * total times are kept as hour and minute pairs; the PrepTime, CookTime and TotalTime string
 * properties build text from them with FormatTime and parse text back with ParseTime, which writes
 * straight into the backing fields. DeepCopy builds a separate recipe whose child collections hold
 * copies of the children. Equals compares selected fields and then the child lists position by
 * position, and EqualsImportingRecipe does the same against an ImportingRecipe, looking up the
 * recipe's full source and category text through RecipeDAO first.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;

using CyteRo.source.common.utility;
using CyteRo.source.recipe.common.beans;
using CyteRo.source.recipe.common.dao;
using CyteRo.source.recipe.import.beans;

namespace CyteRo.source.recipe.common.beans
{

  public class Recipe : INotifyPropertyChanged
  {

    /// <summary>
    /// Photo and thumbnail are held by reference; DeepCopy hands the same bitmap objects to the
    /// copy. Only the thumbnail drives HasPhoto and HasNoPhoto.
    /// </summary>
    private BitmapSource _photo;
    private BitmapSource _thumbnailPhoto;

    /// <summary>
    /// Each ID field and its text field (YieldUomID/YieldUom, SourceID/Source, AuthorID/Author,
    /// DifficultyID/Difficulty, CategoryID/Category) has its own setter, and nothing in this class
    /// keeps a pair in step, so callers must set both.
    /// </summary>
    private string _id;
    private string _name;
    private double? _yield;
    private string _yieldUomID;
    private string _yieldUom;
    private double? _servings;

    private string _sourceID;
    private string _source;
    private string _sourcePage;
    private string _authorID;
    private string _author;

    private string _notes;
    private short? _rating;

    /// <summary>
    /// Times are split into nullable hours and minutes; null means "not given" and is treated
    /// differently from zero by FormatTime and PrepTimeDisplay.
    /// </summary>
    private double? _prepTimeHours;
    private double? _prepTimeMinutes;
    private string _difficultyID;
    private string _difficulty;
    private string _categoryID;
    private string _category;
    private double? _enteredPrice;
    private double? _calculatedPrice;

    private string _url;
    private double? _cookTimeHours;
    private double? _cookTimeMinutes;
    private double? _totalTimeHours;
    private double? _totalTimeMinutes;
    private string _description;

    private string _nutrition;
    private DateTime? _dateLastPlanned;

    /// <summary>
    /// Plain auto-property: setting it raises no change notification, DeepCopy leaves it false on
    /// the copy, and neither equality method reads it.
    /// </summary>
    public bool PhotoChanged { get; set; }

    /// <summary>
    /// The constructor fills all three collections, so they are non-null unless a caller assigns
    /// null through the setters.
    /// </summary>
    private ObservableCollection<RecipeIngredient> _ingredients;
    private ObservableCollection<RecipeInstruction> _instructions;
    private ObservableCollection<RecipeSideDish> _sideDishes;

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Raises PropertyChanged with the given name; with no subscribers the call does nothing.
    /// Setters call it once per name affected, including derived Has* names that have no setter of
    /// their own.
    /// </summary>
    internal void NotifyPropertyChanged(String propertyName)
    {
      if(PropertyChanged != null)
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Starting with empty collections lets DeepCopy and other callers Add children without a null
    /// check.
    /// </summary>
    public Recipe()
    {
      Ingredients = new ObservableCollection<RecipeIngredient>();
      Instructions = new ObservableCollection<RecipeInstruction>();
      SideDishes = new ObservableCollection<RecipeSideDish>();
    }


    public BitmapSource Photo
    {
      get{ return _photo; }
      // Unlike most setters, this one notifies even when the same bitmap is assigned again.
      set
      {
        _photo = value;
        NotifyPropertyChanged("Photo");
      }
    }

    public BitmapSource ThumbnailPhoto
    {
      get{ return _thumbnailPhoto; }
      // HasPhoto and HasNoPhoto read this property, so they are raised here; setting Photo alone
      // does not change them.
      set
      {
        _thumbnailPhoto = value;
        NotifyPropertyChanged("ThumbnailPhoto");
        NotifyPropertyChanged("HasPhoto");
        NotifyPropertyChanged("HasNoPhoto");
      }
    }

    public string ID
    {
      get{ return _id; }
      set
      {
        // String != compares text, so assigning an equal string with a different reference raises
        // no event.
        if(_id != value) {
          _id = value;
          NotifyPropertyChanged("ID");
        }
      }
    }

    public string Name
    {
      get{ return _name; }
      set
        {
          if(_name != value) {
            _name = value;
            NotifyPropertyChanged("Name");
          }
        }
    }

    public string Description
    {
      get{ return _description; }
      set
        {
          if(_description != value) {
            _description = value;
            NotifyPropertyChanged("Description");
            NotifyPropertyChanged("HasDescription");
          }
        }
    }

    public double? Yield
    {
      get{ return _yield; }
      // Nullable comparison: null versus 0 counts as a change, so clearing a value to null still
      // notifies.
      set
      {
        if(_yield != value) {
          _yield = value;
          NotifyPropertyChanged("Yield");
        }
      }
    }

    public string YieldUomID
    {
      get{ return _yieldUomID; }
      set
      {
        if(_yieldUomID != value) {
          _yieldUomID = value;
          NotifyPropertyChanged("YieldUomID");
        }
      }
    }

    public string YieldUom
    {
      get{ return _yieldUom; }
      set
      {
        if(_yieldUom != value) {
          _yieldUom = value;
          NotifyPropertyChanged("YieldUom");
        }
      }
    }

    public double? Servings
    {
      get{ return _servings; }
      // HasServings depends only on Servings being non-null, so it is raised alongside it.
      set
      {
        if(_servings != value) {
          _servings = value;
          NotifyPropertyChanged("Servings");
          NotifyPropertyChanged("HasServings");
        }
      }
    }

    public string SourceID
    {
      get{ return _sourceID; }
      // SourceID does not raise HasSource, because HasSource reads the Source text, not the ID.
      set
      {
        if(_sourceID != value) {
          _sourceID = value;
          NotifyPropertyChanged("SourceID");
        }
      }
    }

    public string Source
    {
      get{ return _source; }
      set
      {
        if(_source != value) {
          _source = value;
          NotifyPropertyChanged("Source");
          NotifyPropertyChanged("HasSource");
        }
      }
    }

    public string SourcePage
    {
      get{ return _sourcePage; }
      set
      {
        if(_sourcePage != value) {
          _sourcePage = value;
          NotifyPropertyChanged("SourcePage");
        }
      }
    }


    public string AuthorID
    {
      get{ return _authorID; }
      set
      {
        if(_authorID != value) {
          _authorID = value;
          NotifyPropertyChanged("AuthorID");
        }
      }
    }

    public string Author
    {
      get{ return _author; }
      set
      {
        if(_author != value) {
          _author = value;
          NotifyPropertyChanged("Author");
          NotifyPropertyChanged("HasAuthor");
        }
      }
    }


    public string Notes
    {
      get{ return _notes; }
      set
        {
          if(_notes != value) {
            _notes = value;
            NotifyPropertyChanged("Notes");
            NotifyPropertyChanged("HasNotes");
          }
        }
    }

    public short? Rating
    {
      get{ return _rating; }
      set
      {
        if(_rating != value) {
          _rating = value;
          NotifyPropertyChanged("Rating");
        }
      }
    }


    /// <summary>
    /// Builds "h hrs m mins" from whichever parts are present and above zero. Example: 2 and 30
    /// give "2 hrs 30 mins"; 1.5 and null give "1.5 hrs " with a trailing space; null, zero or
    /// negative in both give an empty string.
    /// </summary>
    public string FormatTime(double? hours, double? minutes)
    {
      var b = new StringBuilder();
      if((hours != null) && (hours > 0))
      {
        b.Append(hours);
        b.Append(" hrs ");
      }
      if((minutes != null) && (minutes > 0))
      {
        b.Append(minutes);
        b.Append(" mins");
      }

      return b.ToString();
    }


    /// <summary>
    /// Tries three forms in order and returns true once any part parses; both outputs start null so
    /// a false return always leaves them null. Example: "2:15" splits at the colon to hours 2,
    /// minutes 15; "45" has no colon, "hrs" or "min", so it reaches the last step and yields
    /// minutes 45. Numbers are parsed with Double.TryParse, which uses the current culture.
    /// </summary>
    public bool ParseTime(string timeString, out double? hours, out double? minutes)
    {
      hours = null;
      minutes = null;

      // Whitespace is normalised first so the marker searches and number parses below see tidier
      // text.
      timeString = StringUtils.CleanWhitespace(timeString);

      if(StringUtils.Contains(timeString, ":"))
      {
        // Only the first two pieces are read; a third piece such as seconds in "1:30:00" is
        // ignored.
        string[] parts = timeString.Split(new Char[] { ':' });
        if(parts.Length > 0)
        {
          double d = 0;
          if(Double.TryParse(parts[0], out d))
            hours = d;
        }

        if(parts.Length > 1)
        {
          double d = 0;
          if(Double.TryParse(parts[1], out d))
            minutes = d;
        }

        // Returning here only when a piece parsed lets text like ":" with nothing numeric fall
        // through to the hrs/min checks.
        if((hours != null) || (minutes != null))
          return true;
      }

      // The hours marker is matched case-insensitively as the literal "hrs"; the text before it is
      // parsed as the hour count.
      if(StringUtils.ContainsIgnoreCase(timeString, "hrs"))
      {
        string hourString = StringUtils.SubstringBeforeIgnoreCase(timeString, "hrs");
        double d = 0;
        if(Double.TryParse(hourString, out d))
          hours = d;

        // Remove the hours portion
        timeString = StringUtils.SubstringAfterIgnoreCase(timeString, "hrs");
      }

      // Matching "min" also catches "mins" and "minutes", since only the prefix is searched.
      if(StringUtils.ContainsIgnoreCase(timeString, "min"))
      {
        string minString = StringUtils.SubstringBeforeIgnoreCase(timeString, "min");
        double d = 0;
        if(Double.TryParse(minString, out d))
          minutes = d;
      }

      if((hours != null) || (minutes != null))
        return true;

      // It's most likely just a minutes value
      if(StringUtils.IsNotEmpty(timeString))
      {
        double d = 0;
        if(Double.TryParse(timeString, out d))
          minutes = d;
      }

      if(minutes != null)
        return true;

      return false;
    }

    /// <summary>
    /// PrepTimeHours and PrepTimeMinutes both raise HasPrepTime, since it is true when either is
    /// non-null.
    /// </summary>
    public double? PrepTimeHours
    {
      get{ return _prepTimeHours; }
      set
      {
        if(_prepTimeHours != value) {
          _prepTimeHours = value;
          NotifyPropertyChanged("PrepTimeHours");
          NotifyPropertyChanged("HasPrepTime");
        }
      }
    }

    public double? PrepTimeMinutes
    {
      get{ return _prepTimeMinutes; }
      set
      {
        if(_prepTimeMinutes != value) {
          _prepTimeMinutes = value;
          NotifyPropertyChanged("PrepTimeMinutes");
          NotifyPropertyChanged("HasPrepTime");
        }
      }
    }

    /// <summary>
    /// The string form is computed from the two numeric fields on every read; there is no separate
    /// string field.
    /// </summary>
    public string PrepTime
    {
      get
      {
        return FormatTime(PrepTimeHours, PrepTimeMinutes);
      }

      // The backing fields are passed as out arguments, so they are overwritten even when parsing
      // fails (both become null then), while notifications fire only on a true return, and then
      // even if the values are unchanged.
      set
      {
        if(ParseTime(value, out _prepTimeHours, out _prepTimeMinutes))
        {
          NotifyPropertyChanged("PrepTime");
          NotifyPropertyChanged("PrepTimeHours");
          NotifyPropertyChanged("PrepTimeMinutes");
          NotifyPropertyChanged("HasPrepTime");
        }
      }
    }

    public double? CookTimeHours
    {
      get{ return _cookTimeHours; }
      set
      {
        if(_cookTimeHours != value) {
          _cookTimeHours = value;
          NotifyPropertyChanged("CookTimeHours");
        }
      }
    }

    public double? CookTimeMinutes
    {
      get{ return _cookTimeMinutes; }
      set
      {
        if(_cookTimeMinutes != value) {
          _cookTimeMinutes = value;
          NotifyPropertyChanged("CookTimeMinutes");
        }
      }
    }

    public string CookTime
    {
      get
      {
        return FormatTime(CookTimeHours, CookTimeMinutes);
      }

      set
      {
        // Same pattern as PrepTime, but with no Has* flag to raise because none reads the cook
        // time.
        if(ParseTime(value, out _cookTimeHours, out _cookTimeMinutes))
        {
          NotifyPropertyChanged("CookTime");
          NotifyPropertyChanged("CookTimeHours");
          NotifyPropertyChanged("CookTimeMinutes");
        }
      }
    }

    public double? TotalTimeHours
    {
      get{ return _totalTimeHours; }
      set
      {
        if(_totalTimeHours != value) {
          _totalTimeHours = value;
          NotifyPropertyChanged("TotalTimeHours");
        }
      }
    }

    public double? TotalTimeMinutes
    {
      get{ return _totalTimeMinutes; }
      set
      {
        if(_totalTimeMinutes != value) {
          _totalTimeMinutes = value;
          NotifyPropertyChanged("TotalTimeMinutes");
        }
      }
    }

    public string TotalTime
    {
      get
      {
        return FormatTime(TotalTimeHours, TotalTimeMinutes);
      }

      set
      {
        if(ParseTime(value, out _totalTimeHours, out _totalTimeMinutes))
        {
          NotifyPropertyChanged("TotalTime");
          NotifyPropertyChanged("TotalTimeHours");
          NotifyPropertyChanged("TotalTimeMinutes");
        }
      }
    }

    public string DifficultyID
    {
      get{ return _difficultyID; }
      set
      {
        // HasDifficulty reads DifficultyID, yet both the ID and the Difficulty text raise it, so
        // either assignment refreshes bound views.
        if(_difficultyID != value) {
          _difficultyID = value;
          NotifyPropertyChanged("DifficultyID");
          NotifyPropertyChanged("HasDifficulty");
        }
      }
    }

    public string Difficulty
    {
      get{ return _difficulty; }
      set
        {
          if(_difficulty != value) {
            _difficulty = value;
            NotifyPropertyChanged("Difficulty");
            NotifyPropertyChanged("HasDifficulty");
          }
        }
    }

    public string CategoryID
    {
      get{ return _categoryID; }
      set
      {
        // CategoryID does not raise HasCategory, because HasCategory reads the Category text.
        if(_categoryID != value) {
          _categoryID = value;
          NotifyPropertyChanged("CategoryID");
        }
      }
    }

    public string Category
    {
      get{ return _category; }
      set
      {
        if(_category != value) {
          _category = value;
          NotifyPropertyChanged("Category");
          NotifyPropertyChanged("HasCategory");
        }
      }
    }

    public double? EnteredPrice
    {
      get{ return _enteredPrice; }
      set
      {
        if(_enteredPrice != value) {
          _enteredPrice = value;
          NotifyPropertyChanged("EnteredPrice");
        }
      }
    }

    public double? CalculatedPrice
    {
      get{ return _calculatedPrice; }
      set
      {
        if(_calculatedPrice != value) {
          _calculatedPrice = value;
          NotifyPropertyChanged("CalculatedPrice");
        }
      }
    }

    public string URL
    {
      get{ return _url; }
      set
      {
        if(_url != value) {
          _url = value;
          NotifyPropertyChanged("URL");
          NotifyPropertyChanged("HasURL");
        }
      }
    }

    public string Nutrition
    {
      get{ return _nutrition; }
      set
      {
        if(_nutrition != value) {
          _nutrition = value;
          NotifyPropertyChanged("Nutrition");
          NotifyPropertyChanged("HasNutrition");
        }
      }
    }

    public DateTime? DateLastPlanned
    {
      get{ return _dateLastPlanned; }
      set
      {
        if(_dateLastPlanned != value) {
          _dateLastPlanned = value;
          NotifyPropertyChanged("DateLastPlanned");
        }
      }
    }

    public ObservableCollection<RecipeIngredient> Ingredients
    {
      get{ return _ingredients; }
      // Replacing the whole collection raises "Ingredients"; adding or removing items is reported
      // by the collection itself, not by this class.
      set
      {
        if(_ingredients != value) {
          _ingredients = value;
          NotifyPropertyChanged("Ingredients");
        }
      }
    }

    public ObservableCollection<RecipeInstruction> Instructions
    {
      get{ return _instructions; }
      set
      {
        if(_instructions != value) {
          _instructions = value;
          NotifyPropertyChanged("Instructions");
        }
      }
    }

    public ObservableCollection<RecipeSideDish> SideDishes
    {
      get{ return _sideDishes; }
      set
      {
        if(_sideDishes != value) {
          _sideDishes = value;
          NotifyPropertyChanged("SideDishes");
        }
      }
    }

    /// <summary>
    /// The Has* properties have no backing fields; they change only when the setters they depend on
    /// raise their names, so a new dependency needs a matching NotifyPropertyChanged call.
    /// </summary>
    public bool HasPhoto
    {
      get{ return ThumbnailPhoto != null; }
    }

    public bool HasNoPhoto
    {
      get{ return ThumbnailPhoto == null; }
    }

    public bool HasSource
    {
      get{ return StringUtils.IsNotEmpty(Source); }
    }

    public bool HasCategory
    {
      get{ return StringUtils.IsNotEmpty(Category); }
    }

    public bool HasServings
    {
      get{ return Servings != null; }
    }

    /// <summary>
    /// True if either part is non-null, even if it is zero; FormatTime would still return an empty
    /// string for zero values.
    /// </summary>
    public bool HasPrepTime
    {
      get{ return (PrepTimeHours != null) || (PrepTimeMinutes != null); }
    }

    public bool HasDifficulty
    {
      get{ return StringUtils.IsNotEmpty(DifficultyID); }
    }

    public bool HasURL
    {
      get{ return StringUtils.IsNotEmpty(URL); }
    }

    public bool HasDescription
    {
      get{ return StringUtils.IsNotEmpty(Description); }
    }

    public bool HasAuthor
    {
      get{ return StringUtils.IsNotEmpty(Author); }
    }

    public bool HasNotes
    {
      get{ return StringUtils.IsNotEmpty(Notes); }
    }

    public bool HasNutrition
    {
      get{ return StringUtils.IsNotEmpty(Nutrition); }
    }


    /// <summary>
    /// Unlike FormatTime, this checks only for null, so zeros are shown and a comma joins the
    /// parts. Example: hours 0 and minutes 15 give "0 hrs, 15 min"; hours 2 and no minutes give "2
    /// hrs".
    /// </summary>
    public string PrepTimeDisplay
    {
      get{ 
        var b = new StringBuilder();
        if(PrepTimeHours != null)
        {
          b.Append(PrepTimeHours);
          b.Append(" hrs");
          if(PrepTimeMinutes != null)
            b.Append(", ");
        }
        if(PrepTimeMinutes != null)
        {
          b.Append(PrepTimeMinutes);
          b.Append(" min");
        }

        return b.ToString();
      }
    }

    /// <summary>
    /// Copies each scalar through its public setter (each set raises notifications on the new,
    /// unobserved object), then appends a DeepCopy of every child in the same order, so editing the
    /// copy's lists or children leaves this recipe untouched.
    /// </summary>
    public Recipe DeepCopy()
    {
      var copy = new Recipe();

      copy.ID = this.ID;
      copy.Name = this.Name;
      copy.Yield = this.Yield;
      copy.YieldUomID = this.YieldUomID;
      copy.YieldUom = this.YieldUom;
      copy.Servings = this.Servings;
      copy.SourceID = this.SourceID;
      copy.Source = this.Source;
      copy.SourcePage = this.SourcePage;
      copy.AuthorID = this.AuthorID;
      copy.Author = this.Author;
      copy.Notes = this.Notes;
      copy.Rating = this.Rating;
      copy.PrepTimeHours = this.PrepTimeHours;
      copy.PrepTimeMinutes = this.PrepTimeMinutes;
      copy.DifficultyID = this.DifficultyID;
      copy.Difficulty = this.Difficulty;
      copy.CategoryID = this.CategoryID;
      copy.Category = this.Category;
      copy.EnteredPrice = this.EnteredPrice;
      copy.CalculatedPrice = this.CalculatedPrice;
      copy.URL = this.URL;
      copy.CookTimeHours = this.CookTimeHours;
      copy.CookTimeMinutes = this.CookTimeMinutes;
      copy.TotalTimeHours = this.TotalTimeHours;
      copy.TotalTimeMinutes = this.TotalTimeMinutes;
      copy.Description = this.Description;
      copy.Nutrition = this.Nutrition;
      copy.DateLastPlanned = this.DateLastPlanned;
      // Bitmaps are assigned, not cloned, so both recipes refer to the same image objects.
      copy.Photo = this.Photo;
      copy.ThumbnailPhoto = this.ThumbnailPhoto;

      foreach(var ing in this.Ingredients)
        copy.Ingredients.Add(ing.DeepCopy());

      foreach(var inst in this.Instructions)
        copy.Instructions.Add(inst.DeepCopy());

      foreach(var dish in this.SideDishes)
        copy.SideDishes.Add(dish.DeepCopy());

      return copy;
    }

    /// <summary>
    /// Recipe does not overload ==, so the first check is reference identity; r must not be null,
    /// since r.ID is read next. URL, Description, Nutrition, cook and total times, DateLastPlanned
    /// and the photos are not compared, so recipes differing only there count as equal.
    /// </summary>
    public bool Equals(Recipe r)
    {
      if(this == r)
        return true;

      if(r.ID != this.ID)
        return false;

      if(!StringUtils.Equals(r.Name, this.Name))
        return false;
      if(r.Yield != this.Yield)
        return false;
      if(r.YieldUomID != this.YieldUomID)
        return false;
      if(!StringUtils.Equals(r.YieldUom, this.YieldUom))
        return false;
      if(r.Servings != this.Servings)
        return false;
      if(r.SourceID != this.SourceID)
        return false;
      // Both sides pass through StringUtils.NullIf with the same marker, so the comparison applies
      // it symmetrically; the same pattern is used for Author and Category below.
      if(!StringUtils.Equals(StringUtils.NullIf(r.Source, "Other"), StringUtils.NullIf(this.Source, "Other")))
        return false;
      if(!StringUtils.Equals(r.SourcePage, this.SourcePage))
        return false;
      if(r.AuthorID != this.AuthorID)
        return false;
      if(!StringUtils.Equals(StringUtils.NullIf(r.Author, "(None)"), StringUtils.NullIf(this.Author, "(None)")))
        return false;
      if(!StringUtils.Equals(r.Notes, this.Notes))
        return false;
      if(r.Rating != this.Rating)
        return false;
      if(r.PrepTimeHours != this.PrepTimeHours)
        return false;
      if(r.PrepTimeMinutes != this.PrepTimeMinutes)
        return false;
      if(r.DifficultyID != this.DifficultyID)
        return false;
      if(!StringUtils.Equals(r.Difficulty, this.Difficulty))
        return false;
      if(r.CategoryID != this.CategoryID)
        return false;
      if(!StringUtils.Equals(StringUtils.NullIf(r.Category, "Other"), StringUtils.NullIf(this.Category, "Other")))
        return false;
      if(r.EnteredPrice != this.EnteredPrice)
        return false;
      if(r.CalculatedPrice != this.CalculatedPrice)
        return false;

      // Counts are checked before the loops so the index loops cannot run past the end of r's
      // lists.
      if(this.Ingredients.Count != r.Ingredients.Count)
        return false;
      if(this.Instructions.Count != r.Instructions.Count)
        return false;
      if(this.SideDishes.Count != r.SideDishes.Count)
        return false;

      // Children are compared by position, so the same ingredients in a different order make the
      // recipes unequal.
      for(var i = 0; i < this.Ingredients.Count; ++i)
        if(!this.Ingredients[i].Equals(r.Ingredients[i]))
          return false;

      for(var i = 0; i < this.Instructions.Count; ++i)
        if(!this.Instructions[i].Equals(r.Instructions[i]))
          return false;

      for(var i = 0; i < this.SideDishes.Count; ++i)
        if(!this.SideDishes[i].Equals(r.SideDishes[i]))
          return false;

      return true;
    }

    /// <summary>
    /// The object casts force a reference comparison between the two different types. IDs are not
    /// compared; source and category are matched as full text instead.
    /// </summary>
    public bool EqualsImportingRecipe(ImportingRecipe r)
    {
      if((object)this == (object)r)
        return true;

      // These RecipeDAO lookups run on every call, before any field is compared, and are skipped
      // (null used) when the ID is empty.
      string thisSource = StringUtils.IsNotEmpty(this.SourceID) ? RecipeDAO.GetFullSource(this.SourceID) : null;
      string thisCategory = StringUtils.IsNotEmpty(this.CategoryID) ? RecipeDAO.GetFullCategory(this.CategoryID) : null;

      if(!StringUtils.Equals(r.Name, this.Name))
        return false;
      if(r.Yield != this.Yield)
        return false;
      if(!StringUtils.Equals(r.YieldUom, this.YieldUom))
        return false;
      if(r.Servings != this.Servings)
        return false;
      // The importing side's full source text is set against the text looked up for this recipe's
      // SourceID, not against the Source property.
      if(!StringUtils.Equals(StringUtils.NullIf(r.ImportFullSource, "Other"), StringUtils.NullIf(thisSource, "Other")))
        return false;
      if(!StringUtils.Equals(r.SourcePage, this.SourcePage))
        return false;
      if(!StringUtils.Equals(StringUtils.NullIf(r.Author, "(None)"), StringUtils.NullIf(this.Author, "(None)")))
        return false;
      if(!StringUtils.Equals(r.Notes, this.Notes))
        return false;
      if(r.Rating != this.Rating)
        return false;
      if(r.PrepTimeHours != this.PrepTimeHours)
        return false;
      if(r.PrepTimeMinutes != this.PrepTimeMinutes)
        return false;
      if(!StringUtils.Equals(r.Difficulty, this.Difficulty))
        return false;
      if(!StringUtils.Equals(StringUtils.NullIf(r.ImportFullCategory, "Other"), StringUtils.NullIf(thisCategory, "Other")))
        return false;
      if(r.EnteredPrice != this.EnteredPrice)
        return false;
      if(r.CalculatedPrice != this.CalculatedPrice)
        return false;

      if(this.Ingredients.Count != r.Ingredients.Count)
        return false;
      if(this.Instructions.Count != r.Instructions.Count)
        return false;
      if(this.SideDishes.Count != r.SideDishes.Count)
        return false;

      // Each child type supplies its own comparison against its importing counterpart, again
      // paired by position after the counts matched.
      for(var i = 0; i < this.Ingredients.Count; ++i)
        if(!this.Ingredients[i].EqualsImportingIngredient(r.Ingredients[i]))
          return false;

      for(var i = 0; i < this.Instructions.Count; ++i)
        if(!this.Instructions[i].EqualsImportingInstruction(r.Instructions[i]))
          return false;

      for(var i = 0; i < this.SideDishes.Count; ++i)
        if(!this.SideDishes[i].EqualsImportingSideDish(r.SideDishes[i]))
          return false;

      return true;
    }
  }
}
