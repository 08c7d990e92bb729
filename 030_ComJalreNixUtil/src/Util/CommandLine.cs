/*
 * A small command-line parser whose parameters are declared first, then filled once from an
 * argument array, then read back by key. Define* calls register typed parameters in a
 * case-insensitive dictionary, and Load walks the arguments once, setting values or collecting
 * positional arguments. The Get* methods resolve a value, falling back to the default. The _loaded
 * flag enforces this order: defining after Load, loading twice and reading before Load all throw
 * ArgumentException.
 */
using System;
using System.Collections.Generic;


namespace Com.JalreNix.Util.Util
{
  public class CommandLine
  {
    public CommandLine()
    {
    }

    List<string> _Values = new List<string>();

    /// <summary>
    /// Keys are matched ignoring case, so "-V" and "-v" name the same parameter. Defining the same
    /// key twice makes Dictionary.Add throw.
    /// </summary>
    private IDictionary<string, Parameter> _Parameters = new Dictionary<string, Parameter>(StringComparer.OrdinalIgnoreCase);

    #region Parameter Definition
    public void DefineStringParameter(string Key, string Description, string DefaultValue = null)
    {
      _defineParameter(Key, ParameterType.String, DefaultValue, Description);
    }

    public void DefineIntParameter(string Key, string Description, int? DefaultValue = null)
    {
      _defineParameter(Key, ParameterType.Int, DefaultValue, Description);
    }

    public void DefineBoolParameter(string Key, string Description, bool? DefaultValue = null)
    {
      _defineParameter(Key, ParameterType.Bool, DefaultValue, Description);
    }

    public void DefineEnumParameter(string Key, string Description, string[] EnumValues, string DefaultValue = null)
    {
      _defineEnumParameter(Key, ParameterType.Enum, EnumValues, DefaultValue, Description);
    }

    private enum ParameterType
    {
      String,
      Bool,
      Int,
      Enum
    }
    #endregion


    #region Documentation
    public string GetParameterDescription()
    {
      string DefaultValue;
      string Return;

      Return = "Parameters:" + Environment.NewLine;

      // Each parameter produces two lines: its name, type and any default in padded columns, then
      // its description indented below.
      foreach (Parameter loopParameter in _Parameters.Values)
      {
        DefaultValue = loopParameter.GetDefaultValue();

        if (string.IsNullOrEmpty(DefaultValue) == false)
        {
          DefaultValue = "Default: " + DefaultValue;
        }
          
        Return += string.Format("  {0,-10} Type: {1,-15} {2}{3}",
          loopParameter.Name, loopParameter.Type, DefaultValue, Environment.NewLine);
        
        Return += string.Format("             {0}{1}",
          loopParameter.Description, Environment.NewLine);
      }
      return Return;
    }
    #endregion

    #region Load & Validate Parameter

    public void Load(string[] Args)
    {
      if (_loaded)
      {
        throw new ArgumentException("Already loaded.");
      }

      for (int i = 0; i < Args.Length; i++)
      {
        string item = Args[i];

        // Any argument that is not a defined key, including values of unknown options, is kept in
        // order as a positional value.
        if (!_Parameters.ContainsKey(item))
        {
          _Values.Add(item);
          continue;
        }

        switch (_Parameters[item].Type)
        {
          case ParameterType.Bool:
            // A bool parameter is a flag: its presence sets true and consumes no further argument.
            _Parameters[item].Value = true;
            break;

          case ParameterType.Int:
            // When a value-taking key is the last argument, it is skipped and keeps its default.
            // Otherwise the next argument is consumed: with -n defined as Int, {"-n", "5",
            // "a.txt"} sets n to 5 and leaves Values as {"a.txt"}. Convert.ToInt32 throws
            // FormatException on non-numeric text.
            if (i + 1 >= Args.Length) continue;
            _Parameters[item].Value = Convert.ToInt32(Args[++i]);
            break;

          case ParameterType.String:
            if (i + 1 >= Args.Length) continue;
            _Parameters[item].Value = Args[++i].ToString().Trim();
            break;

          case ParameterType.Enum:
            if (i + 1 >= Args.Length) continue;
            string enumValue = Args[++i].ToString().Trim();
            // The value must match an allowed entry exactly, case included. A non-matching value
            // is dropped silently and the default stays in effect.
            if (_Parameters[item].EnumValues.Contains(enumValue))
            {
              _Parameters[item].Value = enumValue;
            }
            break;

          default: break;
        }
      }

      _loaded = true;
    }
    #endregion

    #region GetValues
    public string GetStringParameter(string Key)
    {
      return _getParameter(Key).GetStringValue();
    }

    public int GetIntParameter(string Key)
    {
      return _getParameter(Key).GetIntValue();
    }

    public bool GetBoolParameter(string Key)
    {
      return _getParameter(Key).GetBoolValue();
    }

    public string GetEnumParameter(string Key)
    {
      return _getParameter(Key).GetStringValue();
    }

    public string[] Values()
    {
      return _Values.ToArray();
    }

    #endregion

    #region Validation

    private bool _loaded;

    private void _defineParameter(
      string Key,
      ParameterType Type,
      object DefaultValue,
      string Description
    )
    {
      if (_loaded)
      {
        throw new ArgumentException("Not allowed after Load(args).");
      }

      _Parameters.Add(Key, new Parameter(Key, Type, DefaultValue, Description));
    }

    private void _defineEnumParameter(
      string Key,
      ParameterType Type,
      string[] EnumValues,
      object DefaultValue,
      string Description
    )
    {
      if (_loaded)
      {
        throw new ArgumentException("Not allowed after Load(args).");
      }

      _Parameters.Add(Key, new Parameter(Key, Type, EnumValues, DefaultValue, Description));
    }

    private Parameter _getParameter(string Key)
    {
      if (!_loaded)
      {
        throw new ArgumentException("Must Load(args) first.");
      }

      if (_Parameters[Key] != null)
      {
        return _Parameters[Key];
      }

      throw new ArgumentNullException(Key);
    }
    #endregion

    private class Parameter
    {
      internal Parameter(string Name, ParameterType Type, object DefaultValue, string Description)
      {
        this.Name = Name;
        this.Type = Type;
        _DefaultValue = DefaultValue;
        this.Description = Description;
        this.EnumValues = new List<string>();
      }

      internal Parameter(string Name, ParameterType Type,
        string[] EnumValues, object DefaultValue, string Description)
        : this(Name, Type, DefaultValue, Description)
      {
        this.EnumValues.AddRange(EnumValues);
      }

      internal string Name { get; private set; }
      internal List<string> EnumValues { get; private set; }
      internal string Description { get; private set; }
      internal ParameterType Type { get; private set; }
      internal object Value
      {
        private get;
        set;
      }

      /// <summary>
      /// An explicit value from Load wins over the default. When neither exists, reading throws, so
      /// a bool flag with no default that was not given makes GetBoolParameter throw rather than
      /// return false.
      /// </summary>
      private object _getValue()
      {
        if (Value != null)
        {
          return Value;
        }
        if (_DefaultValue != null)
        {
          return _DefaultValue;
        }
        throw new ArgumentException(String.Format("Parameter '{0}' is NULL", Name));
      }

      private object _DefaultValue { get; set; }

      internal string GetDefaultValue()
      {
        if (_DefaultValue == null)
        {
          return null;
        }
        var result = _DefaultValue.ToString();
        // An empty string default is shown as two quotes in the help text so it stays visible,
        // while a null default shows nothing.
        if (Type == ParameterType.String && string.IsNullOrEmpty(result))
        {
          return "''";
        }
        return result;
      }

      internal string GetStringValue()
      {
        if (Type == ParameterType.String || Type == ParameterType.Enum)
        {
          return _getValue().ToString();
        }
        throw new ArgumentException(String.Format("Parameter '{0}' must be 'String' or 'Enum'", Name));
      }

      internal int GetIntValue()
      {
        if (Type == ParameterType.Int)
        {
          // Unboxes the stored object; both a boxed int? default holding a value and a
          // Convert.ToInt32 result unbox to int.
          return (int)_getValue();
        }
        throw new ArgumentException(String.Format("Parameter '{0}' must be 'Int'", Name));
      }

      internal bool GetBoolValue()
      {
        if (Type == ParameterType.Bool)
        {
          return (bool)_getValue();
        }
        throw new ArgumentException(String.Format("Parameter '{0}' must be 'Bool'", Name));
      }


      internal string GetEnumValues()
      {
        // For Enum parameters this joins the allowed values with " | ", and for every other type
        // it returns null.
        return Type == ParameterType.Enum ? string.Join(" | ", EnumValues.ToArray()) : null;
      }
    }

  }
}  // end of ns Com.JalreNix.Util.Util
