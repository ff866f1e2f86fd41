/*
 * Builds one translator per language column of the Languages sheet and looks up words for the
 * other parameter readers. Each translator maps an English word from the EN column to that
 * language's text. Translate either fails (null plus an error log) or falls back to the input,
 * depending on mustExist.
 */
using System;
using System.Collections.Generic;
using Serilog;
using ValneZa;

namespace ValneZa
{
    public class PHTranslator
    {
        private const string _sheetName = "Languages";

        public string Symbol { get; private set; }
        public string Name { get; private set; }

        private readonly Dictionary<string, string> _translations = new Dictionary<string, string>();

        public PHTranslator(string symbol, string sheet)
        {
            Symbol = symbol;
            Name = sheet;
        }

        public static List<PHTranslator> GetTranslators(ExcelDataAccess paramFile, Dictionary<string, int> indexedColumnLanguages)
        {
            List<PHTranslator> languages = new List<PHTranslator>();
            int dataTypeCol = indexedColumnLanguages["DataType"];
            int englishCol = indexedColumnLanguages["EN"];

            // Every indexed column except DataType becomes a translator, including EN itself,
            // which maps English words to themselves. Columns with an empty name in row 2 are
            // skipped.
            foreach (KeyValuePair<string, int> pair in indexedColumnLanguages)
            {
                string colName = pair.Key;
                if (colName == "DataType") continue;
                int columnNum = pair.Value;
                string languageName = paramFile.GetCellData(_sheetName, columnNum, 2);

                if (string.IsNullOrEmpty(languageName)) continue;

                PHTranslator language = new PHTranslator(colName, languageName);
                // Entries start at row 3, after the row 2 language names, and end at the first
                // empty DataType cell.
                for (int row = 3; row < paramFile.MaxRows; row++)
                {
                    if (string.IsNullOrEmpty(paramFile.GetCellData(_sheetName, dataTypeCol, row))) break;
                    string englishWord = paramFile.GetCellData(_sheetName, englishCol, row);
                    string translation = paramFile.GetCellData(_sheetName, columnNum, row);

                    language.AddTranslation(englishWord, translation);
                }
                languages.Add(language);
            }
            return languages;
        }

        public void AddTranslation(string english, string translation)
        {
            // A row with a DataType but a blank EN cell throws here and aborts GetTranslators. A
            // repeated English word keeps the last translation read.
            if (string.IsNullOrEmpty(english)) throw new ArgumentNullException("english");
            if (_translations.ContainsKey(english))
            {
                _translations[english] = translation;
                return;
            }
            _translations.Add(english, translation);
        }

        public string Translate(string word, bool mustExist = true)
        {
            // An empty translation counts as missing. A null word makes Dictionary.TryGetValue
            // throw ArgumentNullException.
            if(_translations.TryGetValue(word, out string translation) 
                && !string.IsNullOrEmpty(translation)) 
                return translation;

            if (mustExist)
            {
                Log.Error("Translation for the word {Word} in {Language} was not found", word, Name);
                return null;
            }
            return word;
        }
    }
}
