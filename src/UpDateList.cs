/*
 * Holds one pair of strings. In the version list, Key is a file path relative to the program
 * directory and Value is the file version expected there. The parameterless constructor starts
 * both as empty strings.
 */
using System;

namespace UpdateOnLine
{
      public class UpDateList
      {
            public UpDateList()
            {
                  Key = "";
                  Value = "";
            }
            public UpDateList(String _key, String _value)
            {
                  Key = _key;
                  Value = _value;
            }

            private string _Key;
            private string _Value;

            public string Key { get => _Key; set => _Key = value; }
            public string Value { get => _Value; set => _Value = value; }
      }
}
