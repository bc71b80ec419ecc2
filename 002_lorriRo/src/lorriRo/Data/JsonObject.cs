using System;
using System.IO;
using System.Collections;

namespace lorriRo.Data
{
  /// <summary>
  /// JSON object holding sorted string items, nested objects and an optional CRC item
  /// </summary>
  public class JsonObject
  {
    /// <summary>
    /// simple items
    /// </summary>
    public System.Collections.Generic.SortedDictionary<string, string> Items;
    /// <summary>
    /// more complicated objects
    /// </summary>
    public System.Collections.Generic.SortedList<string, System.Collections.Generic.List<JsonObject>> NestedObjects;

    /// <summary>
    /// key of the CRC item
    /// </summary>
    const string _strCRC = "_CRC";

    /// <summary>
    /// byte values of the last checksum computed with a ticket, separated by '|'
    /// </summary>
    internal static string LastChecksum;

    /// <summary>
    /// ctor
    /// sets the ordinal comparer, which sorts the items by a bytewise comparison
    /// </summary>
    public JsonObject()
    {
      // The ordinal comparer makes iteration order independent of the current culture.
      // BuildChecksumInput therefore yields the same string on every machine, and changing the
      // comparer changes every checksum.
      Items = new System.Collections.Generic.SortedDictionary<string, string>(System.StringComparer.Ordinal);
    }

    /// <summary>copies all items of this object to JsonWriter</summary>
    void WriteJsonString(JsonWriter writer)
    {
      writer.WriteStartObject();
      foreach (System.Collections.Generic.KeyValuePair<string, string> item in Items)
      {
        writer.WritePropertyName(item.Key);
        writer.WriteValue(item.Value);
      }
      writer.WriteEndObject();
    }

    /// <summary>number of items in this object</summary>
    public int Count { get { return Items.Count; } }

    /// <summary>
    /// tries to retrieves an item specified by key
    /// </summary>
    /// <param name="key">the name of the item</param>
    /// <param name="val">the retrieved string value</param>
    /// <returns>true on success otherwise false</returns>
    public bool TryGetValue(string key, out string val)
    {
      return Items.TryGetValue(key, out val);
    }

    /// <summary>
    /// Adds an item with the specified key and value to this object.
    /// If the key already exists in this object the previous key is replaced.
    /// </summary>
    /// <param name="key">the name of the item</param>
    /// <param name="item">new value</param>
    public void Add(string key, string item)
    {
      // Keys are unique, and a second Add replaces the earlier value.
      if (Items.ContainsKey(key))
      {
        Items.Remove(key);
      }
      // A null value is stored as an empty string, so Items never holds null. Null and ""
      // therefore produce the same output and checksum.
      if (item != null)
      {
        Items.Add(key, item);
      }
      else
      {
        Items.Add(key, string.Empty);
      }
    }

    /// <summary>
    /// creates an user defined json object
    /// </summary>
    /// <param name="errorKey">error key</param>
    /// <param name="errorMessage">error message</param>
    /// <returns>JsonObject containing the single item</returns>
    public static JsonObject CreateDefinedObject(string errorKey, string errorMessage)
    {
      JsonObject ret = new JsonObject();
      ret.Add(errorKey, errorMessage);
      return ret;
    }

    /// <summary>
    /// creates a SimpleJson object from a string
    /// </summary>
    /// <param name="jsonString">JsonObject as string</param>
    /// <param name="validateCRC">flag if the CRC check shall be done</param>
    /// <returns>returns Json object, or an error object if the CRC check failed</returns>
    public static JsonObject CreateFromJsonString(string jsonString, bool validateCRC)
    {
      // ParseObject does not throw; malformed input yields an error object. When validateCRC is
      // set, that object has no CRC item and is replaced by the CRC error object.
      JsonObject jsonObject = new JsonReader(new StringReader(jsonString)).ParseObject();
      if (validateCRC)
      {
        if (!jsonObject.HasValidChecksum())
        {
          Log.Error("CRC Validation Failure stored on user's server... " +
                    "We need to figure out why this happens!\r\n", 
                    new object[0]);
          // The parsed object is discarded on a mismatch, so callers cannot reach its items.
          return CreateErrorObject(StringTable.Lookup(218986), StringTable.Lookup(218993));
        }
      }
      return jsonObject;
    }

    /// <summary>
    /// creates an error object
    /// </summary>
    /// <param name="errorCode">error code key</param>
    /// <param name="error">error key</param>
    /// <returns>JsonObject containing the error</returns>
    public static JsonObject CreateErrorObject(string errorCode, string error)
    {
      Log.Warn("Error {0} from JSON Proxy Server!\n\n", new object[] {
        error
      });
      JsonObject jsonObject = new JsonObject();
      jsonObject.Add(JsonObject.ErrorCodeKey, errorCode);
      jsonObject.Add(JsonObject.ErrorKey, error);
      return jsonObject;
    }

    /// <summary>
    /// converts all items of this object into a JSON conformal string
    /// </summary>
    /// <param name="addCRC">flag whether a CRC is generated and added or not</param>
    /// <returns>all items as JSON conformal string</returns>
    public string ToJsonString(bool addCRC)
    {
      // WriteChecksum stores the CRC item in this object, so the call mutates Items and the CRC is
      // serialized with the other items.
      if (addCRC)
      {
        WriteChecksum();
      }
      System.IO.StringWriter output = new System.IO.StringWriter();
      JsonWriter writer = new JsonWriter(output);
      // Only Items are written. NestedObjects are dropped from the output.
      WriteJsonString(writer);
      output.Flush();
      return output.ToString();
    }

    /// <summary>
    /// Validates *objectStream* against the object parsed from objectData
    /// </summary>
    /// <param name="objectStream">JsonObject stream</param>
    /// <param name="objectData">JSON string to compare with</param>
    /// <returns>success or failure of CRC validation</returns>
    private static bool ValidateCRC(JsonObject objectStream, string objectData)
    {
      if (CompareWithJsonString(objectStream, objectData))
      {
        return true;
      }
      Log.Error("CRC check failed for {0} ... the CRC does not fit....", new object[] { objectData });
      return false;
    }

    /// <summary>
    /// compares all items of an object with the items parsed from a JSON string
    /// </summary>
    /// <param name="objectStream">object to validate</param>
    /// <param name="objectData">JSON string to compare with</param>
    /// <returns>true if both hold the same items</returns>
    private static bool CompareWithJsonString(JsonObject objectStream, string objectData)
    {
      // Parsing with validation means a string whose CRC does not match becomes an error object.
      // The comparison then fails unless objectStream holds exactly those error items.
      JsonObject jsonObject = CreateFromJsonString(objectData, true);
      // Equal counts let the loop check one direction only. Every key of objectStream found with
      // an equal value then implies both sides hold the same items.
      if (objectStream.Count != jsonObject.Count)
      {
        return false;
      }
      foreach (System.Collections.Generic.KeyValuePair<string, string> item in objectStream.Items)
      {
        string val;
        if (!jsonObject.TryGetValue(item.Key, out val))
        {
          return false;
        }
        if (item.Value != val)
        {
          return false;
        }
      }
      return true;
    }

    internal bool HasValidChecksum()
    {
      string value;
      // A missing CRC item counts as invalid. Parse error objects carry no CRC item, so they
      // always fail this check.
      if (TryGetValue(_strCRC, out value))
      {
        // With a null ticket, ComputeMd5Hex returns right after hashing and never touches
        // LastChecksum.
        string crc = BuildChecksumInput(null);
        return value == crc;
      }
      return false;
    }

    /// <summary>
    /// calcs the CRC from the contained JsonObject items and stores it as internal item
    /// </summary>
    /// <returns>calculated CRC string</returns>
    internal string WriteChecksum()
    {
      var crc = BuildChecksumInput(null);

      Add(_strCRC, crc);
      return crc;
    }

    #region CRC calculation

    /// <summary>replaces \r and \n in the calculated checksum</summary>
    internal static string NormalizeChecksum(string s, string ticket)
    {
      string hashString = ComputeMd5Hex(s, ticket);
      // Each replacement runs only when the looked-up string occurs in the hash.
      if (hashString.Contains(StringTable.Lookup(54257)))
      {
        hashString = hashString.Replace('\r', 'R');
      }
      if (hashString.Contains(StringTable.Lookup(35801)))
      {
        hashString = hashString.Replace('\n', 'N');
      }
      return hashString;
    }

    /// <summary>
    /// creates the MD5 hash of the input and returns its bytes as ASCII string
    /// </summary>
    /// <param name="input">string to hash</param>
    /// <param name="value">optional ticket</param>
    /// <returns>hash string</returns>
    internal static string ComputeMd5Hex(string input, string value)
    {
      System.Security.Cryptography.MD5CryptoServiceProvider cryptoServiceProvider = new System.Security.Cryptography.MD5CryptoServiceProvider();
      byte[] ticketBuffer = System.Text.Encoding.ASCII.GetBytes(input);
      byte[] checkSum = cryptoServiceProvider.ComputeHash(ticketBuffer);
      // The result has one character per hash byte, 16 in all. Bytes 13 and 10 can appear as '\r'
      // and '\n', which NormalizeChecksum deals with.
      string hashString = System.Text.Encoding.ASCII.GetString(checkSum, 0, checkSum.Length);
      // A null or empty ticket, or data not yet loaded, returns the plain hash and leaves
      // LastChecksum unchanged.
      if (string.IsNullOrEmpty(value) || !SubscriptionManager.dataLoaded)
      {
        return hashString;
      }
      // The capacity is only an estimate. Each entry is '|' plus up to three decimal digits.
      System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(input.Length * 5);
      foreach (byte hashByte in checkSum)
      {
        stringBuilder.Append("|" + hashByte);
      }
      // This joins the decimal byte values with '|' and drops the leading one. Hash bytes 7, 200
      // and 13 give "7|200|13".
      LastChecksum = stringBuilder.ToString().Substring(1);
      Log.Warn("Tampering found when calculating CRC! Using obscured hash ({0},{1})", new object[] { value, LastChecksum });
      SubscriptionManager.EncodeForStorage(StringTable.Lookup(219126), hashString);
      stringBuilder.Length = 0;
      return hashString;
    }

    /// <summary>concatenates all items of the sorted list to a string for CRC calcultion</summary>
    internal string BuildChecksumInput(string ticket)
    {
      System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(Count * 40);
      foreach (System.Collections.Generic.KeyValuePair<string, string> item in Items)
      {
        // The CRC item is left out so the checksum never depends on itself. WriteChecksum can then
        // be called again and HasValidChecksum can recompute over the same items.
        if (item.Key != _strCRC)
        {
          stringBuilder.Append(item.Key);
          stringBuilder.Append(StringTable.Lookup(34939));
          stringBuilder.Append(item.Value);
          // Each pair is key, looked-up separator, value, then '|'. For items a=1 and b=2 the
          // input is "a", sep, "1|b", sep, "2|", in ordinal key order.
          stringBuilder.Append("|");
        }
      }
      // NOTE: a MD5 hash is created from the string
      return ComputeMd5Hex(stringBuilder.ToString(), ticket);
    }

    #endregion

    #region JSON reader and writer

    /// <summary>
    /// reads a JsonObject from a text reader
    /// </summary>
    class JsonReader
    {
      protected System.IO.TextReader Reader;

      /// <summary>
      /// accepts arrays, nested objects and unquoted values
      /// </summary>
      public bool IsLenient = true;

      public JsonReader(System.IO.TextReader reader)
      {
        Reader = reader;
      }

      /// <summary>
      /// The counter advances once per character, not per line. Starting from -1, it holds the
      /// index of the last character read.
      /// </summary>
      private int ReadChar(ref int numLinesRead)
      {
        int ch = Reader.Read();
        numLinesRead++;
        return ch;
      }

      /// <summary>
      /// reads the next token, skipping whitespace
      /// </summary>
      public JsonToken NextToken(ref int numLinesRead)
      {
        int character = ReadChar(ref numLinesRead);
        while (character >= 0 && char.IsWhiteSpace((char)character))
        {
          character = ReadChar(ref numLinesRead);
        }
        // A NUL character is treated as end of input, like -1 from Read.
        if (character <= 0)
        {
          return JsonToken.EndOfInput;
        }
        if (character <= 44)
        {
          if (character == 34) //quote
          {
            return JsonToken.QuotedString;
          }
          if (character == 44) //comma
          {
            return JsonToken.Comma;
          }
        }
        else if (character == 58) //colon
        {
          return JsonToken.Colon;
        }
        else if (character == 123) //open brace
        {
          return JsonToken.BeginObject;
        }
        else if (character == 125) //close brace
        {
          return JsonToken.EndObject;
        }
        // Any other character throws. The exception is caught in ParseObject and becomes an error
        // object.
        throw new System.FormatException(string.Format("Invalid token found while parsing JSON string. Expected ['{0}']", ((char)character).ToString()));
      }

      public virtual JsonObject ParseObject()
      {
        int numLinesRead = -1;
        return ParseObject(ref numLinesRead);
      }

      public virtual JsonObject ParseObject(ref int numLinesRead)
      {
        JsonObject result = new JsonObject();
        try
        {
          while (true)
          {
            // The character read here sits in the separator slot, which holds '{' on the first
            // pass and ',' after each value. It is dropped unless it is a quote or a closing
            // brace, and NextToken then reads the token that follows it.
            char c = (char)ReadChar(ref numLinesRead);
            if (IsLenient && c == '}')
            {
              return result;
            }
            JsonToken token;
            if (c == '"')
            {
              token = JsonToken.QuotedString;
            }
            else
            {
              token = NextToken(ref numLinesRead);
            }
            switch (token)
            {
              case JsonToken.EndObject:
                return result;
              case JsonToken.Comma:
                continue;
              case JsonToken.QuotedString:
                break;
              default:
                Log.Error("Invalid JSON Object Detected:  No longer receiving name: key pairs; unhandled state '{0}'", new object[]
                {
                  token
                });
                return result;
            }
            string name = ReadCharacters(false, ref numLinesRead);
            // This skips the colon without skipping whitespace, so the input must have no
            // whitespace on either side of ':'. Otherwise the Peek below sees a space and the
            // value is treated as unquoted.
            ReadChar(ref numLinesRead);
            int next = Reader.Peek();
            // A value not starting with a quote is read raw by ReadCharacters until the next
            // character is ',', '}' or a space.
            bool unquoted = next != 34;
            bool handled = false;
            if (IsLenient)
            {
              bool isObject = next == 123; //open brace
              if (next == 91) //open bracket
              {
                ReadChar(ref numLinesRead);
                next = Reader.Peek();
                if (next == 93) //closing bracket
                {
                  ReadChar(ref numLinesRead);
                  // An empty array is stored as an empty string item.
                  result.Add(name, "");
                }
                else if (next == 34) //quote
                {
                  // An array of strings is stored as one item, with its elements joined by the
                  // looked-up separator. The closing ']' is not consumed here.
                  string value = "";
                  while (true)
                  {
                    ReadChar(ref numLinesRead);
                    value += ReadCharacters(false, ref numLinesRead);
                    next = Reader.Peek();
                    if (next != 44) //comma
                    {
                      break;
                    }
                    ReadChar(ref numLinesRead);
                    value += StringTable.Lookup(35801);
                  }
                  result.Add(name, value);
                }
                else
                {
                  // Arrays of objects go to NestedObjects, not Items. WriteJsonString and
                  // BuildChecksumInput only visit Items, so these arrays are neither written back
                  // nor covered by the checksum.
                  if (result.NestedObjects == null)
                  {
                    result.NestedObjects = new System.Collections.Generic.SortedList<string, System.Collections.Generic.List<JsonObject>>();
                  }
                  System.Collections.Generic.List<JsonObject> jsonObjects = new System.Collections.Generic.List<JsonObject>();
                  // SortedList.Add throws on a repeated key. The catch below turns that into an
                  // error object for the whole parse, whereas a repeated simple item just replaces
                  // the earlier value.
                  result.NestedObjects.Add(name, jsonObjects);
                  while (next == 123) //open brace
                  {
                    // The recursive call consumes the '{' that was only peeked, and returns after
                    // consuming the matching '}'.
                    JsonObject objectToAdd = ParseObject(ref numLinesRead);
                    jsonObjects.Add(objectToAdd);
                    next = Reader.Peek();
                    if (next != 44) //comma
                    {
                      continue;
                    }
                    ReadChar(ref numLinesRead);
                    next = Reader.Peek();
                  }
                  // After ']', a following '}' closes this object too and ends it. A ',' is left
                  // unread for the separator slot of the next loop.
                  if (next == 93) //closing bracket
                  {
                    ReadChar(ref numLinesRead);
                    next = Reader.Peek();
                    if (next == 125) //closing brace
                    {
                      ReadChar(ref numLinesRead);
                    }
                    else if (next != 44) //comma
                    {
                      Log.Error("Invalid JSON Object Detected:  Immediately following a set of value, '{0}'; {1}", new object[]
                      {
                        (char)next,
                        name
                      });
                    }
                    if (next != 44) //comma
                    {
                      return result;
                    }
                  }
                }
                handled = true;
              }
              if (!handled && isObject)
              {
                if (result.NestedObjects == null)
                {
                  result.NestedObjects = new System.Collections.Generic.SortedList<string, System.Collections.Generic.List<JsonObject>>();
                }
                JsonObject jsonObject = ParseObject(ref numLinesRead);
                if (jsonObject != null)
                {
                  System.Collections.Generic.List<JsonObject> list = new System.Collections.Generic.List<JsonObject>();
                  list.Add(jsonObject);
                  result.NestedObjects.Add(name, list);
                }
                handled = true;
              }
            }
            if (handled)
            {
              continue;
            }
            if (!unquoted)
            {
              // This skips the opening quote. ReadCharacters then stops at the closing quote.
              ReadChar(ref numLinesRead);
            }
            // For an unquoted value the terminating ',', '}' or space stays unread. The next loop
            // sees it in the separator slot.
            result.Add(name, ReadCharacters(unquoted, ref numLinesRead));
          }
        }
        catch (Exception e)
        {
          Log.Error("Corrupt JSON Detected! {0}", new object[]
          {
            e
          });
          return JsonObject.CreateErrorObject(StringTable.Lookup(218758), StringTable.Lookup(218776));
        }
      }

      public void Close()
      {
        CloseReader();
      }

      protected void CloseReader()
      {
        if (Reader != null)
        {
          Reader.Dispose();
          Reader = null;
        }
      }

      /// <summary>
      /// reads a string value up to its closing quote, or up to the next separator if unquoted
      /// </summary>
      /// <param name="noQuote">true if the value is not enclosed in quotes</param>
      /// <param name="numLinesRead">read position</param>
      /// <returns>the unescaped value</returns>
      private string ReadCharacters(bool noQuote, ref int numLinesRead)
      {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        int character;
        // The loop ends only by returning at a closing quote or separator. Running out of input
        // throws below.
        while ((character = ReadChar(ref numLinesRead)) > -1)
        {
          if (noQuote)
          {
            int peek = Reader.Peek();
            if (peek == ',' || peek == '}' || peek == ' ')
            {
              stringBuilder.Append((char)character);
              return stringBuilder.ToString();
            }
          }
          // A quote also ends an unquoted value.
          if (character == 34)
          {
            return stringBuilder.ToString();
          }
          if (character != 92)
          {
            stringBuilder.Append((char)character);
            continue;
          }
          character = ReadChar(ref numLinesRead);
          if (character < 0)
          {
            break;
          }
          switch (character)
          {
            case 34:
              {
                stringBuilder.Append('"');
                break;
              }
            case 47:
              {
                stringBuilder.Append('/');
                break;
              }
            case 92:
              {
                stringBuilder.Append('\\');
                break;
              }
            case 98:
              {
                stringBuilder.Append('\b');
                break;
              }
            case 102:
              {
                stringBuilder.Append('\f');
                break;
              }
            case 110:
              {
                stringBuilder.Append('\n');
                break;
              }
            case 114:
              {
                stringBuilder.Append('\r');
                break;
              }
            case 116:
              {
                stringBuilder.Append('\t');
                break;
              }
            case 117:
              {
                stringBuilder.Append(ReadHex(ref numLinesRead));
                break;
              }
            default:
              {
                throw new System.FormatException(StringTable.Lookup(218838));
              }
          }
        }
        throw new System.FormatException(StringTable.Lookup(218838));
      }

      private char ReadHex(ref int numLinesRead)
      {
        int first = ReadChar(ref numLinesRead);
        int second = ReadChar(ref numLinesRead);
        int third = ReadChar(ref numLinesRead);
        int fourth = ReadChar(ref numLinesRead);
        // All four digits must be present before any of them is converted.
        if (first <= -1 || second <= -1 || third <= -1 || fourth <= -1)
        {
          throw new System.FormatException(StringTable.Lookup(217346));
        }
        // For the digits "00e9" this gives 0x00E9, which is 233.
        return (char)(HexToBinary(first) << 12 | HexToBinary(second) << 8 | HexToBinary(third) << 4 | HexToBinary(fourth));
      }

      private static int HexToBinary(int hex)
      {
        if (hex >= 48 && hex <= 57)
        {
          return hex - 48;
        }
        if (hex >= 97 && hex <= 102)
        {
          // 'a' to 'f' map to 10 to 15; for example 'c' (99) gives 12.
          return hex - 97 + 10;
        }
        if (hex >= 65 && hex <= 70)
        {
          return hex - 65 + 10;
        }
        throw new System.FormatException(StringTable.Lookup(217459));
      }

      public enum JsonToken
      {
        BeginObject = 0,
        EndObject = 1,
        Comma = 2,
        Colon = 3,
        QuotedString = 4,
        EndOfInput = 5
      }
    }

    /// <summary>
    /// writes a JsonObject to a text writer
    /// </summary>
    class JsonWriter
    {
      protected System.IO.TextWriter Writer;
      protected WriteState State;

      public const char OpenBracket = '[';
      public const char CloseBracket = ']';
      public const char OpenBrace = '{';
      public const char CloseBrace = '}';
      public const char Separator = ',';
      public const char NameSeparator = ':';

      public JsonWriter() : this(new System.IO.StringWriter())
      {
      }

      public JsonWriter(System.IO.TextWriter dest)
      {
        Writer = dest;
        State = WriteState.None;
      }

      public void WriteStartObject()
      {
        WriteSeparator(WriteState.ObjectStarted);
        Writer.Write('{');
        SetState(WriteState.ObjectStarted);
      }

      public void WriteEndObject()
      {
        WriteSeparator(WriteState.ObjectEnded);
        Writer.Write('}');
        SetState(WriteState.ObjectEnded);
      }

      public void WritePropertyName(string key)
      {
        WriteSeparator(WriteState.PropertyName);
        Writer.Write(EscapeString(key));
        Writer.Write(':');
        SetState(WriteState.PropertyName);
      }

      /// <summary>
      /// encloses the value in quotes and escapes special characters
      /// </summary>
      public static string EscapeString(string value)
      {
        // A null value concatenates as an empty string, so null is written as "".
        if (!NeedEnconding(value))
        {
          return "\"" + value + "\"";
        }
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(value.Length);
        stringBuilder.Append('"');
        for (int i = 0; i < value.Length; i++)
        {
          char c = value[i];
          switch (c)
          {
            case '"':
              stringBuilder.Append(StringTable.Lookup(217520));
              break;
            case '/':
              stringBuilder.Append(StringTable.Lookup(217523));
              break;
            case '\\':
              stringBuilder.Append(StringTable.Lookup(217526));
              break;
            case '\b':
              stringBuilder.Append(StringTable.Lookup(217529));
              break;
            case '\f':
              stringBuilder.Append(StringTable.Lookup(217532));
              break;
            case '\n':
              stringBuilder.Append(StringTable.Lookup(217535));
              break;
            case '\r':
              stringBuilder.Append(StringTable.Lookup(217474));
              break;
            case '\t':
              stringBuilder.Append(StringTable.Lookup(217477));
              break;
            default:
              if (c > 127)
              {
                int code = c;
                stringBuilder.AppendFormat(StringTable.Lookup(217480), code.ToString(StringTable.Lookup(36698)));
              }
              else
              {
                stringBuilder.Append(c);
              }
              break;
          }
        }
        stringBuilder.Append('"');
        return stringBuilder.ToString();
      }

      private static bool NeedEnconding(string value)
      {
        // Null and empty strings never need escaping.
        if (string.IsNullOrEmpty(value))
        {
          return false;
        }
        for (int i = 0; i < value.Length; i++)
        {
          if (value[i] > '\u007f')
          {
            return true;
          }
          if (Array.IndexOf<char>(JsonWriter.CharsNeedingEscaping, value[i]) > -1)
          {
            return true;
          }
        }
        return false;
      }

      public void WriteValue(string value)
      {
        WriteSeparator(WriteState.Value);
        Writer.Write(EscapeString(value));
        SetState(WriteState.Value);
      }

      public void Close()
      {
        CloseWriter();
      }

      public override string ToString()
      {
        return Writer.ToString();
      }

      /// <summary>
      /// writes a comma if a value was written before, unless the object is closed
      /// </summary>
      protected virtual void WriteSeparator(WriteState next)
      {
        // A comma is written only between a value and the next property name. This yields
        // {"a":"1","b":"2"}, with no comma after a name or before '}'.
        if (State == WriteState.Value && next != WriteState.ObjectEnded)
        {
          Writer.Write(',');
        }
      }

      protected virtual void SetState(WriteState state)
      {
        State = state;
      }

      protected void CloseWriter()
      {
        if (Writer != null)
        {
          Writer.Dispose();
          Writer = null;
        }
      }

      private static readonly char[] CharsNeedingEscaping = new char[]
      {
            '"',
            '/',
            '\\',
            '\b',
            '\f',
            '\n',
            '\r',
            '\t'
      };

      public enum WriteState
      {
        None = 0,
        ObjectStarted = 1,
        ObjectEnded = 2,
        PropertyName = 3,
        Value = 4
      }
    }
    #endregion

    /// <summary>
    /// well known keys
    /// </summary>
    public static readonly string ErrorKey = "error";
    /// <summary>
    /// well known keys
    /// </summary>
    public static readonly string ErrorCodeKey = "errorCode";
  }
}
