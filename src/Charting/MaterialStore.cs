/*
 * Keeps user-defined Record2 items in one file under the application-data folder, serialized
 * through Hydraulics.JsonSerializer. Each operation reloads the whole file, changes the list in
 * memory and rewrites it through WriteAll, so nothing is cached between calls. Save, Remove and
 * Import stop when the existing file can't be read. Validate holds the rules applied by Save,
 * Import and Parse, and the write operations report failure as a message string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Charting
{
    internal static class MaterialStore
    {
        /// <summary>
        /// Characters taken from a resource string; Validate rejects any name containing one of
        /// them.
        /// </summary>
        private static readonly char[] InvalidNameChars = Resources.Strings.CKK().ToCharArray();

        public const int MaxNameLength = 60;

        public const string UserMaterialsFileName = "materiais_usuario.json";

        /// <summary>
        /// Not readonly: assigning a new value moves the store, because StorageFilePath is
        /// recomputed from it on every read.
        /// </summary>
        public static string StorageFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Resources.Strings.Ky(),
            Resources.Strings.Bxa());

        public static string StorageFilePath
        {
            get
            {
                return Path.Combine(StorageFolder, Resources.Strings.CjZ());
            }
        }

        public static string CurrentTimestamp()
        {
            return DateTime.Now.ToString(Resources.Strings.Bxz(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A missing, unreadable or malformed file gives an empty list, never an exception. Read and
        /// parse errors are discarded here.
        /// </summary>
        public static List<Record2> LoadAll() => LoadAll(out _);

        /// <summary>
        /// As LoadAll, with the read or parse error of an existing file in error, so that the
        /// write methods return it instead of overwriting the file with an empty list.
        /// </summary>
        private static List<Record2> LoadAll(out string error)
        {
            error = Resources.Strings.q();
            try
            {
                // A missing file counts as an empty store and leaves error at its success value,
                // so a first Save can create the file.
                if (!File.Exists(StorageFilePath))
                {
                    return new List<Record2>();
                }

                return Parse(File.ReadAllText(StorageFilePath, Encoding.UTF8), out error);
            }
            catch (Exception ex)
            {
                error = Resources.Strings.CKG() + ex.Message;
                return new List<Record2>();
            }
        }

        /// <summary>
        /// Reads the file on every call. The name is trimmed and compared with case ignored, and a
        /// null name is replaced by Resources.Strings.q() first. Returns null when no item matches
        /// or the store can't be read.
        /// </summary>
        public static Record2 FindByName(string name)
        {
            return LoadAll().FirstOrDefault(item => string.Equals(item.DisplayText, (name ?? Resources.Strings.q()).Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the message of the first failed rule, or Resources.Strings.q() when every rule
        /// passes; callers treat a non-empty result as failure. A null item or a blank name returns
        /// before Code, Limit and Score are read.
        /// </summary>
        public static string Validate(Record2 item)
        {
            string name = (item?.DisplayText ?? Resources.Strings.q()).Trim();
            if (name.Length == 0)
            {
                return Resources.Strings.Cjz();
            }

            // Length is measured after trimming, so 60 characters plus surrounding spaces pass,
            // while 61 characters fail.
            if (name.Length > MaxNameLength)
            {
                return Resources.Strings.CKA() + MaxNameLength + Resources.Strings.BQh();
            }

            if (name.IndexOfAny(InvalidNameChars) >= 0 || name.Any(char.IsControl))
            {
                return Resources.Strings.CKa();
            }

            if (!IsHexColor(item.Code))
            {
                return Resources.Strings.CKB();
            }

            // Limit and Score share the inclusive range 0 to 100: 100 passes, while 101 and -1
            // fail.
            if (item.Limit < 0 || item.Limit > 100)
            {
                return Resources.Strings.CKb();
            }

            if (item.Score < 0 || item.Score > 100)
            {
                return Resources.Strings.CKC();
            }

            return Resources.Strings.q();
        }

        /// <summary>
        /// Requires exactly a '#' followed by six hex digits in either case: '#1a2B3c' passes,
        /// while '#abc' and 'ff00aa' fail.
        /// </summary>
        public static bool IsHexColor(string value)
        {
            return value != null && value.Length == 7 && value[0] == '#' && value.Skip(1).All(Uri.IsHexDigit);
        }

        /// <summary>
        /// A non-null originalName makes this an edit, and the stored item with that name is
        /// replaced in place; otherwise the item is added. Validation runs first, then the load,
        /// then the name checks, so nothing is written unless every check passes.
        /// </summary>
        public static string Save(Record2 item, string originalName = null)
        {
            string error = Validate(item);
            if (error.Length > 0)
            {
                return error;
            }

            // The caller's item is normalized before the duplicate checks, so ' abc ' clashes with
            // a stored 'abc', and '#1a2b3c' is stored as '#1A2B3C'.
            item.DisplayText = item.DisplayText.Trim();
            item.Code = item.Code.ToUpperInvariant();
            List<Record2> items = LoadAll(out error);
            if (error.Length > 0)
            {
                return error;
            }

            // originalName is matched as given, untrimmed, with case ignored.
            var existing = originalName == null
                ? null
                : items.FirstOrDefault(other => string.Equals(other.DisplayText, originalName, StringComparison.OrdinalIgnoreCase));

            if (originalName != null && existing == null)
            {
                return Resources.Strings.CKc() + originalName + Resources.Strings.CKD();
            }

            // The edited item is excluded by reference, so renaming it only by case, e.g. 'abc' to
            // 'ABC', is allowed.
            if (items.Any(other => other != existing && string.Equals(other.DisplayText, item.DisplayText, StringComparison.OrdinalIgnoreCase)))
            {
                return Resources.Strings.CKd() + item.DisplayText + Resources.Strings.BmT();
            }

            if (MaterialInfo.Catalog.Any(info => string.Equals(info.Description, item.DisplayText, StringComparison.OrdinalIgnoreCase) || string.Equals(info.DisplayName, item.DisplayText, StringComparison.OrdinalIgnoreCase)))
            {
                return Resources.Strings.CKE() + item.DisplayText + Resources.Strings.CKe();
            }

            // An edit keeps the stored Notes value, while a new item gets the current time there;
            // Owner is stamped on every save.
            if (existing != null)
            {
                item.Notes = existing.Notes;
                items[items.IndexOf(existing)] = item;
            }
            else
            {
                item.Notes = CurrentTimestamp();
                items.Add(item);
            }

            item.Owner = CurrentTimestamp();
            return WriteAll(items);
        }

        public static string Remove(string name)
        {
            List<Record2> items = LoadAll(out string error);
            if (error.Length > 0)
            {
                return error;
            }

            // Removes every stored item whose name matches the trimmed name with case ignored.
            // When nothing matches, the method returns the not-found message and leaves the file
            // untouched.
            if (items.RemoveAll(item => string.Equals(item.DisplayText, (name ?? Resources.Strings.q()).Trim(), StringComparison.OrdinalIgnoreCase)) == 0)
            {
                return Resources.Strings.CKc() + name + Resources.Strings.CKF();
            }
            return WriteAll(items);
        }

        /// <summary>
        /// Writes whatever LoadAll returns, so a store that fails to load exports as an empty list.
        /// UTF8Encoding(false) writes the file without a byte-order mark.
        /// </summary>
        public static string Export(string path)
        {
            try
            {
                File.WriteAllText(path, ToJson(LoadAll()), new UTF8Encoding(false));
                return Resources.Strings.q();
            }
            catch (Exception ex)
            {
                return Resources.Strings.CKf() + ex.Message;
            }
        }

        /// <summary>
        /// added counts the items appended and skipped counts the items refused in this loop;
        /// entries that Parse has already dropped fall in neither count.
        /// </summary>
        public static string Import(string path, out int added, out int skipped)
        {
            added = skipped = 0;
            List<Record2> imported, items;
            try
            {
                imported = Parse(File.ReadAllText(path, Encoding.UTF8), out string error);
                if (error.Length > 0)
                {
                    return error;
                }
            }
            catch (Exception ex)
            {
                return Resources.Strings.CKG() + ex.Message;
            }
            // The store is loaded only after the import file has parsed, and a store that fails to
            // load stops the import.
            items = LoadAll(out string loadError);
            if (loadError.Length > 0)
            {
                return loadError;
            }

            foreach (Record2 item in imported)
            {
                // items grows as entries are added, so this check also refuses names accepted
                // earlier in the same import.
                if (Validate(item).Length > 0 || items.Any(other => string.Equals(other.DisplayText, item.DisplayText.Trim(), StringComparison.OrdinalIgnoreCase)) || MaterialInfo.Catalog.Any(info => string.Equals(info.Description, item.DisplayText.Trim(), StringComparison.OrdinalIgnoreCase) || string.Equals(info.DisplayName, item.DisplayText.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    skipped = skipped + 1;
                    continue;
                }

                item.DisplayText = item.DisplayText.Trim();
                item.Code = item.Code.ToUpperInvariant();
                // A Notes value from the file is kept; only a zero-length one gets the current
                // time, while Owner is always restamped.
                if (item.Notes.Length == 0)
                {
                    item.Notes = CurrentTimestamp();
                }

                item.Owner = CurrentTimestamp();
                items.Add(item);
                added = added + 1;
            }
            // When nothing was added, the file and its backup are left as they were, and the same
            // success value is returned.
            if (added <= 0)
            {
                return Resources.Strings.q();
            }
            return WriteAll(items);
        }

        /// <summary>
        /// Copies the current file to a backup beside it, writes the full list to a temporary file,
        /// then deletes the old file and moves the temporary one into its name. A failure while
        /// writing the temporary file leaves the old file in place.
        /// </summary>
        private static string WriteAll(List<Record2> items)
        {
            try
            {
                Directory.CreateDirectory(StorageFolder);
                if (File.Exists(StorageFilePath))
                {
                    File.Copy(StorageFilePath, StorageFilePath + Resources.Strings.CKg(), true);
                }

                string tempPath = StorageFilePath + Resources.Strings.Bga();
                File.WriteAllText(tempPath, ToJson(items), new UTF8Encoding(false));
                if (File.Exists(StorageFilePath))
                {
                    File.Delete(StorageFilePath);
                }

                File.Move(tempPath, StorageFilePath);
                return Resources.Strings.q();
            }
            catch (Exception ex)
            {
                return Resources.Strings.CKH() + StorageFilePath + Resources.Strings.eg() + ex.Message;
            }
        }

        /// <summary>
        /// Emits a wrapper object with a numeric field set to 1, a fixed text field, and the item
        /// list under the key Parse looks for; each item has six fields whose keys Parse reads
        /// back.
        /// </summary>
        public static string ToJson(IEnumerable<Record2> items)
        {
            var document = new Dictionary<string, object>
            {
                [Resources.Strings.BLb()] = 1,
                [Resources.Strings.Bux()] = Resources.Strings.CKh(),
                [Resources.Strings.BtB()] = items.Select(item => (object)new Dictionary<string, object>
                {
                    [Resources.Strings.akK()] = item.DisplayText,
                    [Resources.Strings.Bej()] = item.Code,
                    [Resources.Strings.Btc()] = item.Limit,
                    [Resources.Strings.BtC()] = item.Score,
                    [Resources.Strings.CKJ()] = item.Notes,
                    [Resources.Strings.CKj()] = item.Owner
                }).ToList()
            };
            return new Hydraulics.JsonSerializer().Serialize(document);
        }

        /// <summary>
        /// Accepts either that wrapper object or a bare list. Entries that are not objects, fail
        /// Validate, or repeat an earlier name with case ignored are dropped without an error.
        /// </summary>
        public static List<Record2> Parse(string json, out string error)
        {
            error = Resources.Strings.q();
            var items = new List<Record2>();
            object parsed;
            try
            {
                parsed = new Hydraulics.JsonSerializer().Deserialize(json ?? Resources.Strings.q());
            }
            catch (Exception ex)
            {
                error = Resources.Strings.CKI() + ex.Message;
                return items;
            }
            // A string also implements IEnumerable as a sequence of characters, so it is rejected
            // explicitly below rather than walked.
            IEnumerable entries = parsed is Dictionary<string, object> document && document.TryGetValue(Resources.Strings.BtB(), out var list)
                ? list as IEnumerable
                : parsed as IEnumerable;
            if (entries == null || parsed is string)
            {
                error = Resources.Strings.CKi();
                return items;
            }
            foreach (object entry in entries)
            {
                if (!(entry is Dictionary<string, object> fields))
                {
                    continue;
                }
                string name = GetString(Resources.Strings.akK());
                string color = GetString(Resources.Strings.Bej());
                // A missing or unconvertible Limit defaults to 30 and Score to 0. Numbers are
                // rounded to even, so 12.5 gives 12 and 12.6 gives 13.
                int limit = GetInt(Resources.Strings.Btc(), 30);
                int score = GetInt(Resources.Strings.BtC(), 0);
                string created = GetString(Resources.Strings.CKJ());
                string updated = GetString(Resources.Strings.CKj());
                var item = new Record2
                {
                    DisplayText = name.Trim(),
                    Code = color.Trim(),
                    Limit = limit,
                    Score = score,
                    Notes = created,
                    Owner = updated
                };
                if (Validate(item).Length > 0 || items.Any(other => string.Equals(other.DisplayText, item.DisplayText, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                item.Code = item.Code.ToUpperInvariant();
                items.Add(item);

                // These local functions read fields of the current entry. A missing or null value
                // becomes Resources.Strings.q(), and any other value is converted with the
                // invariant culture.
                string GetString(string key)
                {
                    return fields.TryGetValue(key, out var value) && value != null
                        ? Convert.ToString(value, CultureInfo.InvariantCulture)
                        : Resources.Strings.q();
                }

                // A conversion failure, such as text that isn't a number, returns the fallback
                // instead of throwing.
                int GetInt(string key, int fallback)
                {
                    try
                    {
                        return fields.TryGetValue(key, out var value) && value != null
                            ? (int)Math.Round(Convert.ToDouble(value, CultureInfo.InvariantCulture))
                            : fallback;
                    }
                    catch
                    {
                        return fallback;
                    }
                }
            }
            return items;
        }
    }
}
