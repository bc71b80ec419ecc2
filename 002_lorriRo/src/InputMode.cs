/*
 * Describes what kind of text entry a field accepts as a set of bit flags wrapped in a small value
 * type. The enum holds the bits, the struct's boolean properties read or toggle single bits, and
 * the static constructor builds ready-made presets for common combinations. Because InputMode is a
 * struct, a preset copied into a local is not changed when the local is adjusted through the |
 * operator or a property setter.
 */
using System;

internal struct InputMode
{
       /// <summary>
       /// [Flags] makes ToString print an exact named combination by its name (2049 prints as
       /// Numeric_Decimal) and any other mix as a comma-separated list of member names.
       /// </summary>
       [Flags]
       public enum ModeFlags
       {
              _None = 0,
              NumericOnly = 1,
              Normal = 2,
              Email = 4,
              PhoneNumber = 8,
              /// <summary>
              /// Values jump from 8 to 256, leaving the bits between unused; each member from here
              /// to ShowDoneKey is a single bit.
              /// </summary>
              Symbols = 256,
              Symbols2 = 512,
              AllowNegative = 1024,
              AllowDecimal = 2048,
              OctalOnly = 4096,
              ShowDoneKey = 8192,
              /// <summary>
              /// Composites: 1024 | 2048 | 1 is 3073 and 2048 | 1 is 2049, so IsNumericOnly is true
              /// for both presets built from them.
              /// </summary>
              Numeric_NegativeDecimal = 1024 | 2048 | NumericOnly,
              Numeric_Decimal = 2048 | NumericOnly
       }

       public static InputMode NoneMode;

       public static InputMode NumericOnlyMode;

       public static InputMode NormalMode;

       public static InputMode EmailMode;

       public static InputMode PhoneNumberMode;

       public static InputMode NumericNegativeDecimalMode;

       public static InputMode NumericDecimalMode;

       public InputMode.ModeFlags Flags;
       
       public InputMode(InputMode.ModeFlags flags)
       {
              this.Flags = flags;
       }
       
       public override string ToString()
       {
              return this.Flags.ToString();
       }

    /// <summary>
    /// mode arrives by value, so the OR is applied to a copy that is returned; NumericOnlyMode |
    /// AllowDecimal yields flags 2049 while NumericOnlyMode itself stays 1.
    /// </summary>
    public static InputMode operator | (InputMode mode, InputMode.ModeFlags FlagsAttribute)
    {
        mode.Flags = mode.Flags | FlagsAttribute;
        return mode;
    }
    
       public bool IsNumericOnly {
              get{
                      
                     // Each getter masks out its own bit and compares, so other bits set alongside
                     // do not change the answer.
                     return (this.Flags & InputMode.ModeFlags.NumericOnly) == InputMode.ModeFlags.NumericOnly;
                    }
              }
       public bool IsNormal {
              get{
                      
                     return (this.Flags & InputMode.ModeFlags.Normal) == InputMode.ModeFlags.Normal;
                    }
              }
       public bool IsEmail {
              get{
                      
                     return (this.Flags & InputMode.ModeFlags.Email) == InputMode.ModeFlags.Email;
                    }
              }
       public bool IsPhoneNumber {
              get{
                      
                     return (this.Flags & InputMode.ModeFlags.PhoneNumber) == InputMode.ModeFlags.PhoneNumber;
                    }
              }

    public bool AllowSymbols {
              get{
                      
                     return (this.Flags & InputMode.ModeFlags.Symbols) == InputMode.ModeFlags.Symbols;
                    }
              set{
                      
                     this.SetFlag(value, InputMode.ModeFlags.Symbols);
                    }
              }
       public bool AllowExtraSymbols {
              get{
                      
                     return (this.Flags & InputMode.ModeFlags.Symbols2) == InputMode.ModeFlags.Symbols2;
                    }
              set{
                      
                     this.SetFlag(value, InputMode.ModeFlags.Symbols2);
                    }
              }
       public bool AllowNegativeSign {
              get{
                      
                     return (this.Flags & InputMode.ModeFlags.AllowNegative) == InputMode.ModeFlags.AllowNegative;
                    }
              set{
                      
                     this.SetFlag(value, InputMode.ModeFlags.AllowNegative);
                    }
              }
       public bool AllowDecimalPoint {
              get{
                      
                     return (this.Flags & InputMode.ModeFlags.AllowDecimal) == InputMode.ModeFlags.AllowDecimal;
                    }
              set{
                      
                     this.SetFlag(value, InputMode.ModeFlags.AllowDecimal);
                    }
              }
       public bool IsOctalOnly {
              get{
                      
                     return (this.Flags & InputMode.ModeFlags.OctalOnly) == InputMode.ModeFlags.OctalOnly;
                    }
              set{
                      
                     this.SetFlag(value, InputMode.ModeFlags.OctalOnly);
                    }
              }
       /// <summary>
       /// True for Normal even with extra bits such as Symbols set, and for a mode with no bits at
       /// all; NumericOnly alone (1) gives false.
       /// </summary>
       public bool IsUnrestricted {
              get{
                     return this.IsNormal || this.Flags == InputMode.ModeFlags._None;
                    }
              }
        
       /// <summary>
       /// Turns one flag on or off; the loop body runs exactly once, and each break just ends the
       /// method.
       /// </summary>
       private void SetFlag(bool enabled, InputMode.ModeFlags flag)
       {
            for(;;)
            {
              if (enabled)
              {
                     this.Flags |= flag;
                     break;
              }
              // Clearing proceeds only when every bit of flag is present, so the subtraction below
              // cannot borrow from other bits: Flags 2049 minus flag 2048 leaves 1, and clearing
              // an absent flag leaves Flags untouched.
              if ( (this.Flags & flag) != flag)
              {
                     break;
              }
              this.Flags = (InputMode.ModeFlags)((int)this.Flags - (int)flag);
              break;
            }
       }
       
       static InputMode()
       {
              InputMode.NoneMode = new InputMode(InputMode.ModeFlags._None);
              InputMode.NumericOnlyMode = new InputMode(InputMode.ModeFlags.NumericOnly);
              InputMode.NormalMode = new InputMode(InputMode.ModeFlags.Normal);
              InputMode.EmailMode = new InputMode(InputMode.ModeFlags.Email);
              InputMode.PhoneNumberMode = new InputMode(InputMode.ModeFlags.PhoneNumber);
              InputMode.NumericNegativeDecimalMode = new InputMode(InputMode.ModeFlags.Numeric_NegativeDecimal);
              InputMode.NumericDecimalMode = new InputMode(InputMode.ModeFlags.Numeric_Decimal);
       }
}
