/*
 * Holds one ingredient line of a recipe as a bindable object. Each setter raises PropertyChanged
 * only when the value changes, and setters whose value appears in the composed text also raise it
 * for DisplayText. FullUom and DisplayText rebuild their strings on every read from the current
 * quantities, units, name and preparation. DeepCopy, Equals and EqualsImportingIngredient clone
 * and compare lines, the last ignoring the ID fields. ReadFromText fills the object by parsing one
 * free-text line, token by token, into amount, optional scale quantity and unit, unit, name and
 * preparation.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using CyteRo.source.common.utility;
using CyteRo.source.common.beans;

namespace CyteRo.source.recipe.common.beans
{
    public class RecipeIngredient : INotifyPropertyChanged
    {
        private String _ID;

        private String _recipeID;

        private String _ingredientID;
        private String _ingredientName;
        private Quantity _amount;
        private String _uomID;
        private String _uom;

        private Quantity _scaleQty;
        private String _scaleUomID;
        private String _scaleUom;

        private String _preparation;

        private Int64 _order;
        private Boolean _markedOff;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only when a handler is attached; setters call it after storing
        /// the new value, so handlers read the updated state.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /* Construct */
        public RecipeIngredient()
        {
            // Starting both quantities as empty Quantity objects lets FullUom, DisplayText,
            // DeepCopy and both comparison methods call members on them without null checks.
            Amount = new Quantity();
            ScaleQty = new Quantity();
        }

        /// <summary>
        /// Joins scale quantity, scale unit and unit with spaces, skipping empty parts; for example
        /// ScaleQty 12, ScaleUom "oz" and Uom "cans" give "12 oz cans".
        /// </summary>
        public String FullUom
        {
            get
            {
                StringBuilder builder = new StringBuilder();
                
                if (ScaleQty.HasValue)
                {
                    // Goes through Append(object), so this uses ScaleQty's ToString, while
                    // DisplayText uses Amount.FormattedValue.
                    builder.Append(ScaleQty);
                    builder.Append(" ");
                }

                if (ScaleUom.IsNotEmpty())
                {
                    builder.Append(ScaleUom);
                    builder.Append(" ");
                }

                if (Uom.IsNotEmpty())
                {
                    builder.Append(Uom);
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// Built on each read, for example "2 12 oz cans tomatoes, diced" from Amount, FullUom,
        /// IngredientName and Preparation; the comma part appears only when Preparation is
        /// non-empty.
        /// </summary>
        public String DisplayText
        {
            get
            {
                StringBuilder builder = new StringBuilder();

                if (Amount.HasValue)
                {
                    builder.Append(Amount.FormattedValue);
                    builder.Append(" ");
                }

                String uom = FullUom;
                if (uom.IsNotEmpty())
                {
                    builder.Append(uom);
                    builder.Append(" ");
                }

                builder.Append(IngredientName);

                if (Preparation.IsNotEmpty())
                {
                    builder.Append(", ");
                    builder.Append(Preparation);
                }

                return builder.ToString();
            }
        }

        /* String and int properties */
        public String ID
        {
            get { return this._ID; }
            set
            {
                if (this._ID != value)
                {
                    this._ID = value;
                    NotifyPropertyChanged("ID");
                }
            }
        }
        public String RecipeID
        {
            get { return this._recipeID; }
            set
            {
                if (this._recipeID != value)
                {
                    this._recipeID = value;
                    NotifyPropertyChanged("RecipeID");
                }
            }
        }
        public String IngredientID
        {
            get { return this._ingredientID; }
            set
            {
                if (this._ingredientID != value)
                {
                    this._ingredientID = value;
                    NotifyPropertyChanged("IngredientID");
                }
            }
        }
        public String IngredientName
        {
            get { return this._ingredientName; }
            set
            {
                if (this._ingredientName != value)
                {
                    this._ingredientName = value;
                    NotifyPropertyChanged("IngredientName");
                    NotifyPropertyChanged("DisplayText");
                }
            }
        }
        public Quantity Amount
        {
            get { return this._amount; }
            set
            {
                // Amount and ScaleQty compare by reference, so assigning a new Quantity notifies
                // even when it is equal in value, and changes made inside the current Quantity
                // object never pass through this setter.
                if ((object)this._amount != (object)value)
                {
                    this._amount = value;
                    NotifyPropertyChanged("Amount");
                    NotifyPropertyChanged("DisplayText");
                }
            }
        }
        public String UomID
        {
            get { return this._uomID; }
            set
            {
                if (this._uomID != value)
                {
                    this._uomID = value;
                    NotifyPropertyChanged("UomID");
                }
            }
        }
        public String Uom
        {
            get { return this._uom; }
            set
            {
                if (this._uom != value)
                {
                    this._uom = value;
                    NotifyPropertyChanged("Uom");
                    NotifyPropertyChanged("DisplayText");
                }
            }
        }
        public Quantity ScaleQty
        {
            get { return this._scaleQty; }
            set
            {
                if ((object)this._scaleQty != (object)value)
                {
                    this._scaleQty = value;
                    NotifyPropertyChanged("ScaleQty");
                    NotifyPropertyChanged("DisplayText");
                }
            }
        }
        public String ScaleUomID
        {
            get { return this._scaleUomID; }
            set
            {
                if (this._scaleUomID != value)
                {
                    this._scaleUomID = value;
                    NotifyPropertyChanged("ScaleUomID");
                }
            }
        }
        public String ScaleUom
        {
            get { return this._scaleUom; }
            set
            {
                if (this._scaleUom != value)
                {
                    this._scaleUom = value;
                    NotifyPropertyChanged("ScaleUom");
                    NotifyPropertyChanged("DisplayText");
                }
            }
        }
        public String Preparation
        {
            get { return this._preparation; }
            set
            {
                if (this._preparation != value)
                {
                    this._preparation = value;
                    NotifyPropertyChanged("Preparation");
                    NotifyPropertyChanged("DisplayText");
                }
            }
        }
        public Int64 Order
        {
            get { return this._order; }
            set
            {
                if (this._order != value)
                {
                    this._order = value;
                    NotifyPropertyChanged("Order");
                }
            }
        }
        public Boolean MarkedOff
        {
            get { return this._markedOff; }
            set
            {
                if (this._markedOff != value)
                {
                    this._markedOff = value;
                    NotifyPropertyChanged("MarkedOff");
                }
            }
        }
        /* Copy */
        public RecipeIngredient DeepCopy()
        {
            // The copy is filled through its setters, but it has no subscribers yet, so the events
            // go nowhere. Amount and ScaleQty are passed through Quantity.Copy rather than
            // assigned, which would share the same objects.
            RecipeIngredient copy = new RecipeIngredient();
            copy.ID = this.ID;
            copy.RecipeID = this.RecipeID;
            copy.IngredientID = this.IngredientID;
            copy.IngredientName = this.IngredientName;
            copy.Amount = this.Amount.Copy();
            copy.UomID = this.UomID;
            copy.Uom = this.Uom;
            copy.ScaleQty = this.ScaleQty.Copy();
            copy.ScaleUomID = this.ScaleUomID;
            copy.ScaleUom = this.ScaleUom;
            copy.Preparation = this.Preparation;
            copy.Order = this.Order;
            copy.MarkedOff = this.MarkedOff;

            return copy;
        }

        /* Equals */
        public Boolean Equals(RecipeIngredient r)
        {
            // Needs a non-null argument unless it is this same object. ID fields compare with
            // string ==, text fields through StringUtils.Equals and quantities through
            // Quantity.Equals; MarkedOff is not compared. This is an overload, not an override of
            // Object.Equals, so collections using default equality still compare references.
            if ((object)this == (object)r)
            {
                return true;
            }

            if (r.ID != this.ID)
            {
                return false;
            }
            if (r.RecipeID != this.RecipeID)
            {
                return false;
            }
            if (r.IngredientID != this.IngredientID)
            {
                return false;
            }
            if (!StringUtils.Equals(r.IngredientName, this.IngredientName))
            {
                return false;
            }
            if(!r.Amount.Equals(this.Amount))
            {
                return false;
            }
            if (r.UomID != this.UomID)
            {
                return false;
            }
            if (!StringUtils.Equals(r.Uom, this.Uom))
            {
                return false;
            }
            if(!r.ScaleQty.Equals(this.ScaleQty))
            {
                return false;
            }
            if (r.ScaleUomID != this.ScaleUomID)
            {
                return false;
            }
            if (!StringUtils.Equals(r.ScaleUom, this.ScaleUom))
            {
                return false;
            }
            if (!StringUtils.Equals(r.Preparation, this.Preparation))
            {
                return false;
            }
            if (r.Order != this.Order)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks the same fields as Equals except ID, RecipeID, IngredientID, UomID and
        /// ScaleUomID, so lines with different keys but the same name, quantities, unit text,
        /// preparation and order count as equal; MarkedOff is ignored here too.
        /// </summary>
        public Boolean EqualsImportingIngredient(RecipeIngredient r)
        {
            if ((object)this == (object)r)
            {
                return true;
            }

            if (!StringUtils.Equals(r.IngredientName, this.IngredientName))
            {
                return false;
            }
            if (!r.Amount.Equals(this.Amount))
            {
                return false;
            }
            if (!StringUtils.Equals(r.Uom, this.Uom))
            {
                return false;
            }
            if (!r.ScaleQty.Equals(this.ScaleQty))
            {
                return false;
            }
            if (!StringUtils.Equals(r.ScaleUom, this.ScaleUom))
            {
                return false;
            }
            if (!StringUtils.Equals(r.Preparation, this.Preparation))
            {
                return false;
            }
            if (r.Order != this.Order)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Parses a single line in a fixed order: amount, scale quantity with its unit, unit, then
        /// name and preparation. Each numeric step calls Peek before Dequeue, so when the Quantity
        /// constructor throws, the token stays queued and falls through to the later steps. Fields
        /// the parse never reaches keep their previous values, and every assignment goes through
        /// the setters, so PropertyChanged fires.
        /// </summary>
        public void ReadFromText(String text)
        {
            text = text.CleanWhitespace();
            char[] chars = text.ToCharArray();
            int i = 0;
            // Skips leading bullet (U+2022), dash, space, tab and double-quote characters so list
            // markers such as "- " do not reach the amount token; if every character is skipped, i
            // equals Length and the text becomes empty.
            for (; i < chars.Length; i++)
            {
                char c = chars[i];

                if (c != '\u2022' && c != '-' && c != ' ' && c != '\t' && c != '"')
                {
                    break;
                }
            }
            text = text.Substring(i);

            // Splits on single spaces, and an empty text still yields one empty token.
            Queue<String> queue = new Queue<String>(text.Split(' '));

            if (queue.Count > 0)
            {
                try
                {
                    // If the constructor throws on this token, the outer catch skips the amount,
                    // scale and unit steps, and the whole line becomes the name; for example, if
                    // "salt" is rejected, "salt to taste" is all name.
                    Amount = new Quantity(queue.Peek());
                    queue.Dequeue();

                    if (queue.Count > 0)
                    {
                        try
                        {
                            String nextThing = queue.Peek();

                            Boolean scaleQtyHasBrackts = false;
                            // A leading bracket marks a package size such as "(14 oz)". Only the
                            // local copy loses the bracket, and the queued token keeps it.
                            if (nextThing.StartsWith("(") || nextThing.StartsWith("["))
                            {
                                scaleQtyHasBrackts = true;
                                nextThing = nextThing.TrimStart('(', '[');
                            }

                            // If this throws, the inner catch leaves the token queued and the unit
                            // step below still runs; for "2 cups flour", when "cups" is rejected,
                            // Amount is 2, Uom "cups" and the name "flour".
                            ScaleQty = new Quantity(nextThing);
                            queue.Dequeue();

                            // An unbracketed value below 1 is read as the fraction of a mixed
                            // number. For "1 1/2 cups sugar", if "1/2" parses below 1, Amount
                            // becomes 1 plus 1/2, ScaleQty is cleared and "cups" is left for the
                            // unit step. A bracketed value such as "(0.5 lb)" stays a scale
                            // quantity.
                            if (ScaleQty < 1 && !scaleQtyHasBrackts)
                            {
                                // combine ScaleQty with Amount
                                Amount += ScaleQty;
                                ScaleQty = new Quantity();
                            }
                            else if (queue.Count > 0)
                            {
                                // This loop always runs at least once. Without a bracket it takes
                                // exactly one token. With a bracket it keeps taking tokens until
                                // one ends in ')' or ']'. Tokens are joined into ScaleUom with a
                                // space, so "(25 fl oz)" gives "fl oz". If the bracket never
                                // closes, Dequeue on the empty queue throws and the inner catch
                                // ends the parse, leaving nothing for the name.
                                do // for steaks [1 full packet, 25-oz]
                                {
                                    String tempScale = queue.Dequeue();
                                    if (scaleQtyHasBrackts)
                                    {
                                        if (tempScale.EndsWith(")") || tempScale.EndsWith("]"))
                                        {
                                            tempScale = tempScale.TrimEnd(')', ']');
                                            scaleQtyHasBrackts = false;
                                        }
                                    }
                                    // ScaleUom starts from its current value, which is null on a
                                    // fresh object; null concatenates as empty, and Trim drops the
                                    // leading space.
                                    ScaleUom = (ScaleUom + " " + tempScale).Trim();
                                } while (scaleQtyHasBrackts);
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Takes a single token as the unit only when at least two remain, so one token
                    // is always left for the name. In "2 12 oz cans tomatoes", Amount 2, ScaleQty
                    // 12 and ScaleUom "oz" are taken first, then "cans" becomes Uom and "tomatoes"
                    // the name.
                    if (queue.Count > 1)
                    {
                        Uom = queue.Dequeue();
                    }
                }
                catch
                {
                }
            }

            // Everything still queued, including any token a Quantity constructor rejected, is
            // rejoined with spaces as the name text.
            StringBuilder nameBuilder = new StringBuilder();
            while (queue.Count > 0)
            {
                nameBuilder.Append(queue.Dequeue());
                nameBuilder.Append(" ");
            }

            String ingredientName = nameBuilder.ToString().Trim();
            // The text before and after the comma, found through the string extensions, becomes
            // name and preparation; "onion, finely chopped" gives "onion" and "finely chopped".
            IngredientName = StringUtils.Trim(ingredientName.SubstringBeforeIgnoreCase(","));
            Preparation = StringUtils.Trim(ingredientName.SubstringAfterIgnoreCase(","));
        }
    }
}
