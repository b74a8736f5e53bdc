using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvteTo.ViewClient.Utilities {
   class Registry {
      /// <summary>
      /// Passed as the writable flag to OpenSubKey; deleting a value or subkey needs a writable
      /// handle, and a read-only one makes the delete raise UnauthorizedAccessException.
      /// </summary>
      const bool WRITE_ACCESS = true;

      /// <summary>
      /// Read value as object from the registry hive and view and key and value name.
      /// It is the caller's responsibility to type-cast the result to correct type.
      /// Value's type can be retrieved with GetValueKind().
      /// (https://msdn.microsoft.com/en-us/library/microsoft.win32.registryvaluekind(v=vs.110).aspx)
      /// NOTE:
      /// 1) Returns null when key or value is not found.
      /// 2) Returns null when exceptions are caught.
      /// 3) It is the caller's responsibility to cast object to the correct type.
      /// </summary>
      public static Object ReadRegistryObject(RegistryHive hive, RegistryView view, string key, string name) {
         try {
            // A missing key makes OpenSubKey return null and a missing value makes GetValue return
            // null, so both fall through to the final null. REG_EXPAND_SZ values come back with
            // environment variables already expanded.
            RegistryKey baseRegistryKey = RegistryKey.OpenBaseKey(hive, view);
            using (RegistryKey registryKey = baseRegistryKey.OpenSubKey(key)) {
               if (registryKey != null) {
                  return registryKey.GetValue(name);
               }
            }
         }
         catch (ArgumentException) {
            ViewClientBA.LogMessage("ERROR: invalid argument.", ViewClientBA.GetMethodName());
         }
         catch (System.UnauthorizedAccessException) {
            ViewClientBA.LogMessage("WARNING: unauthorized access.", ViewClientBA.GetMethodName());
         }
         catch (NullReferenceException) {
            ViewClientBA.LogMessage($"INFO: Did not find registry value: [{hive}\\{key}] \"{name}\"",
               ViewClientBA.GetMethodName());
         }
         catch (Exception e) {
            ViewClientBA.LogMessage("WARNING: unknown exception: " + e.GetType(), ViewClientBA.GetMethodName());
         }

         return null;
      }

      /// <summary>
      /// Read value as string from the registry hive and view and key and value name.
      /// NOTE:
      /// 1) Returns null when key or value is not found.
      /// 2) Returns null when exceptions are caught.
      /// 3) Arrays will be merged with '\0' delimiter; calling code can split registry value into array by using the same delimiter if needed.
      /// </summary>
      public static string ReadRegistryValue(RegistryHive hive, RegistryView view, string key, string name) {
         Object value = ReadRegistryObject(hive, view, key, name);

         if (value != null) {
            if (value is Array) {
               // A REG_MULTI_SZ value of {"a", "b"} becomes "a\0b"; a REG_BINARY value of {1, 2}
               // becomes "1\02".
               return String.Join("\0", ((Array)value).Cast<object>());
            } else {
               // Numeric kinds come back as decimal text, e.g. a DWORD of 5 becomes "5".
               return value.ToString();
            }
         }
         return null;
      }

      /// <summary>
      /// Read value as string from the registry hive and key and value name
      /// with fallback to the 32-bit hive (on a 64-bit system).
      /// </summary>
      public static string ReadRegistryValueWithFallback(RegistryHive hive, string key, string name) {
         // An empty string in the 64-bit view also triggers the 32-bit read, so "" is treated the
         // same as absent. On a 32-bit OS both reads see the same data.
         string value = ReadRegistryValue(hive, RegistryView.Registry64, key, name);

         if (string.IsNullOrEmpty(value)) {
            value = ReadRegistryValue(hive, RegistryView.Registry32, key, name);
         }
         return value;
      }

      /// <summary>
      /// Read value as string from the registry hive and view and key and value name.
      /// First attempts to read the value using the new product name, 
      /// and if not found then fallback to reading the value using the old key.
      /// </summary>
      public static string ReadRegistryValueWithLegacy(RegistryHive hive, string key, string legacyKey, string name) {
         // The new key is tried in both views before the legacy key is tried at all. A null result
         // is logged as an empty string.
         string value = ReadRegistryValueWithFallback(hive, key, name);
         ViewClientBA.LogMessage("Read key " + key + " with " + name + " result: " + value,
            ViewClientBA.GetMethodName());
         if (string.IsNullOrEmpty(value)) {
            value = ReadRegistryValueWithFallback(hive, legacyKey, name);
            ViewClientBA.LogMessage("Read key " + legacyKey + " with " + name + " result: " + value,
               ViewClientBA.GetMethodName());
         }
         return value;
      }

      /// <summary>
      /// Write value to the registry hive and view and key and value name.
      /// NOTE:
      /// 1) Returns false when key or value is not found.
      /// 2) Returns false when exceptions are caught.
      /// 3) Assumes that the key has write access to registry. (By default, write access is granted.)
      /// </summary>
      public static bool WriteRegistryValue(RegistryHive hive, RegistryView view, string key, string name,
         object value) {
         try {
            RegistryKey baseRegistryKey = RegistryKey.OpenBaseKey(hive, view);
            // CreateSubKey creates any missing part of the path and opens it writable, so a
            // missing key is created rather than reported. SetValue infers the registry kind from
            // the value's runtime type.
            using (RegistryKey registryKey = baseRegistryKey.CreateSubKey(key)) {
               if (registryKey != null) {
                  registryKey.SetValue(name, value);
                  return true;
               }
            }
         }
         catch (ArgumentException) {
            ViewClientBA.LogMessage("ERROR: invalid argument.", ViewClientBA.GetMethodName());
            return false;
         }
         catch (System.UnauthorizedAccessException) {
            ViewClientBA.LogMessage("WARNING: unauthorized access.", ViewClientBA.GetMethodName());
            return false;
         }
         catch (NullReferenceException) {
            ViewClientBA.LogMessage($"INFO: Did not find registry key: [{hive}\\{key}]",
               ViewClientBA.GetMethodName());
            return false;
         }
         catch (Exception e) {
            ViewClientBA.LogMessage("WARNING: unknown exception: " + e.GetType(), ViewClientBA.GetMethodName());
            return false;
         }
         // Reached only when CreateSubKey returns null.
         ViewClientBA.LogMessage("ERROR: unable to create key.", ViewClientBA.GetMethodName());
         return false;
      }

      /// <summary>
      /// Delete value from the registry hive and view and key and value name.
      /// NOTE:
      /// 1) Value need not exist.
      /// 2) Returns false when exceptions are caught.
      /// 3) Assumes that the key has write access to registry. (By default, write access is granted.)
      /// </summary>
      public static bool DeleteRegistryValue(RegistryHive hive, RegistryView view, string key, string name) {
         try {
            RegistryKey baseRegistryKey = RegistryKey.OpenBaseKey(hive, view);
            // A missing key skips the delete and still returns true.
            using (RegistryKey registryKey = baseRegistryKey.OpenSubKey(key, WRITE_ACCESS)) {
               if (registryKey != null) {
                  // An absent value is nothing to delete and also returns true.
                  registryKey.DeleteValue(name, false);
               }
            }
         }
         catch (ArgumentException) {
            ViewClientBA.LogMessage("ERROR: invalid argument.", ViewClientBA.GetMethodName());
            return false;
         }
         catch (System.UnauthorizedAccessException) {
            ViewClientBA.LogMessage("WARNING: unauthorized access.", ViewClientBA.GetMethodName());
            return false;
         }
         catch (NullReferenceException) {
            ViewClientBA.LogMessage($"INFO: Did not find registry key: [{hive}\\{key}]",
               ViewClientBA.GetMethodName());
            return false;
         }
         catch (Exception e) {
            ViewClientBA.LogMessage("WARNING: unknown exception: " + e.GetType(), ViewClientBA.GetMethodName());
            return false;
         }

         return true;
      }

      /// <summary>
      /// Delete sub-key tree from the registry hive and view and key and value name.
      /// NOTE:
      /// 1) Key need not exist.
      /// 2) Returns false when exceptions are caught.
      /// 3) Assumes that the key has write access to registry. (By default, write access is granted.)
      /// </summary>
      public static bool DeleteRegistryKey(RegistryHive hive, RegistryView view, string keyParent, string key) {
         try {
            RegistryKey baseRegistryKey = RegistryKey.OpenBaseKey(hive, view);
            // A missing parent skips the delete and returns true.
            using (RegistryKey registryKey = baseRegistryKey.OpenSubKey(keyParent, WRITE_ACCESS)) {
               if (registryKey != null) {
                  // The subkey goes with all its child keys. A missing subkey under an existing
                  // parent is nothing to delete and also returns true.
                  registryKey.DeleteSubKeyTree(key, false);
               }
            }
         }
         catch (ArgumentException) {
            ViewClientBA.LogMessage("ERROR: invalid argument.", ViewClientBA.GetMethodName());
            return false;
         }
         catch (System.UnauthorizedAccessException) {
            ViewClientBA.LogMessage("WARNING: unauthorized access.", ViewClientBA.GetMethodName());
            return false;
         }
         catch (NullReferenceException) {
            ViewClientBA.LogMessage($"INFO: Did not find registry key: [{hive}\\{key}]",
               ViewClientBA.GetMethodName());
            return false;
         }
         catch (Exception e) {
            ViewClientBA.LogMessage("WARNING: unknown exception: " + e.GetType(), ViewClientBA.GetMethodName());
            return false;
         }

         return true;
      }

      /// <summary>
      /// Returns true if key exists in hive.
      /// </summary>
      public static bool CheckIfRegistryKeyExists(RegistryHive hive, RegistryView view, string key) {
         try {
            // The key is opened read-only. A key the process cannot read yields false, the same as
            // a missing key.
            using (RegistryKey registryKey = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(key)) {
               return registryKey != null;
            }
         }
         catch (ArgumentException) {
            ViewClientBA.LogMessage("ERROR: invalid argument.", ViewClientBA.GetMethodName());
         }
         catch (System.Security.SecurityException) {
            ViewClientBA.LogMessage("WARNING: unauthorized access.", ViewClientBA.GetMethodName());
         }
         catch (Exception e) {
            ViewClientBA.LogMessage("WARNING: unknown exception: " + e.GetType(), ViewClientBA.GetMethodName());
         }

         return false;
      }

      /// <summary>
      /// Returns an empty array when no subkeys present.
      /// </summary>
      public static string[] GetSubKeyNames(RegistryHive hive, RegistryView view, string key) {
         string[] subkeyNames = { };
         try {
            using (RegistryKey openSubKey = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(key)) {
               if (null != openSubKey) {
                  // A missing key and every caught failure both return the empty array, so callers
                  // cannot tell them apart.
                  return openSubKey.GetSubKeyNames();
               }
            }
         }
         catch (ArgumentException) {
            ViewClientBA.LogMessage("ERROR: invalid argument.", ViewClientBA.GetMethodName());
         }
         catch (System.Security.SecurityException) {
            ViewClientBA.LogMessage("WARNING: unauthorized access.", ViewClientBA.GetMethodName());
         }
         catch (Exception e) {
            ViewClientBA.LogMessage("WARNING: unknown exception: " + e.GetType(), ViewClientBA.GetMethodName());
         }

         return subkeyNames;
      }

      public static bool GetAllKeyValues(RegistryHive hive, RegistryView view, string key, 
         Dictionary<string, string> outList) {
         try {
            // A missing key leaves outList untouched and still returns true.
            using (RegistryKey openSubKey = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(key)) {
               if (null != openSubKey) {
                  string[] valueNames = openSubKey.GetValueNames();
                  foreach (string valueName in valueNames) {
                     object value = openSubKey.GetValue(valueName);
                     // A null value is stored as an empty string, and the unnamed default value
                     // appears under the name "".
                     string valueString = "";
                     if (null != value) {
                        if (value is Array)
                           valueString = String.Join("\0", ((Array)value).Cast<object>());
                        else
                           valueString = value.ToString();
                     }
                     // Entries are appended to outList. A name already present raises
                     // ArgumentException, which returns false with the earlier entries left in place.
                     outList.Add(valueName, valueString);
                  }
               }
            }
            return true;
         }
         catch (ArgumentException) {
            ViewClientBA.LogMessage("ERROR: invalid argument.", ViewClientBA.GetMethodName());
         }
         catch (System.Security.SecurityException) {
            ViewClientBA.LogMessage("WARNING: unauthorized access.", ViewClientBA.GetMethodName());
         }
         catch (Exception e) {
            ViewClientBA.LogMessage("WARNING: unknown exception: " + e.GetType(), ViewClientBA.GetMethodName());
         }

         return false;
      }
   }
}
