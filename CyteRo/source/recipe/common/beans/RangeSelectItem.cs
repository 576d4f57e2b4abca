/*
 * Extends a selectable item with an optional low and high range that raise change notifications
 * and take part in the base edit cycle. BeginEdit and CommitEdit copy the current range into the
 * Original properties, and CancelEdit writes them back through the setters so bound listeners see
 * the restored values.
 */
using CyteRo.source.common.beans;

namespace CyteRo.source.recipe.common.beans
{
  public class RangeSelectItem<T> : SelectItem<T>
  {
    public long? OriginalRangeLow { get; set; }
    public long? OriginalRangeHigh { get; set; }

    private long? _rangeLow;
    public long? RangeLow
    {
      get
      {
        return _rangeLow;
      }

      set
      {
        // Notification fires only on a real change, so assigning the same value, including null
        // over null, raises nothing.
        if (value != _rangeLow)
        {
          _rangeLow = value;
          this.NotifyPropertyChanged("RangeLow");
        }
      }
    }

    private long? _rangeHigh;
    public long? RangeHigh
    {
      get
      {
        return _rangeHigh;
      }

      set
      {
        if (value != _rangeHigh)
        {
          _rangeHigh = value;
          this.NotifyPropertyChanged("RangeHigh");
        }
      }
    }

    //
    // Backup actual values in case we want to roll back changes.
    public override void BeginEdit()
    {
      OriginalRangeLow = RangeLow;
      OriginalRangeHigh = RangeHigh;

      base.BeginEdit();
    }

    //
    // Mark the current properties as unchanged.
    public override void CommitEdit()
    {
      OriginalRangeLow = RangeLow;
      OriginalRangeHigh = RangeHigh;

      base.CommitEdit();
    }

    //
    // Restore the backed up values.
    public override void CancelEdit()
    {
      RangeLow = OriginalRangeLow;
      RangeHigh = OriginalRangeHigh;

      base.CancelEdit();
    }
  }
}
