/*
 * Merges two JSON arrays of app entries into the first file. MergeJson reads the original file and
 * the backup file and turns each into an App array through getJson. It then appends every backup
 * entry whose system value is "0" after all the original entries. WriteJson serializes the
 * combined array, and the result overwrites the original file. A parse failure in the backup is
 * logged and treated as an empty backup, while a failure in the original file propagates.
 */
using System;
using System.IO;
using CodeTitans.JSon;

using BrilaLix.renviNo.Common;

namespace BrilaLix.renviNo.InstallerUtils
{
    static class JsonUtils
    {
        /// <summary>
        /// Holds one app entry. The first five keys are read without a guard, so a failure on any
        /// of them propagates out of the constructor; the last four fall back to defaults instead.
        /// </summary>
        private class App {
            public string name;
            public string img;
            public string package;
            public string activity;
            public string system;
            public string appstore;
            public string display;
            public string url;
            public string version;

            public App(IJSonObject app)
            {
                this.name = app["name"].StringValue;
                this.img = app["img"].StringValue;
                this.package = app["package"].StringValue;
                this.activity = app["activity"].StringValue;
                this.system = app["system"].StringValue;
                try
                {
                    this.display = app["display"].StringValue;
                }
                catch
                {
                    this.display = null;
                }
                try
                {
                    this.appstore = app["appstore"].StringValue;
                }
                catch
                {
                    // Unlike the other optional keys, appstore defaults to "Unknown" rather than
                    // null, so WriteJson writes an appstore member for every entry parsed here.
                    this.appstore = "Unknown";
                }
                try
                {
                    this.url = app["url"].StringValue;
                }
                catch
                {
                    this.url = null;
                }
                try
                {
                    this.version = app["version"].StringValue;
                }
                catch
                {
                    this.version = null;
                }
            }
        }

        /// <summary>
        /// Treats input as a JSON array and builds one App per element in the same order; if any
        /// element fails to convert, the whole conversion fails.
        /// </summary>
        static App[] getJson(IJSonObject input)
        {
            Logger.Info("Converting json string to object array");
            App[] jsonObj = new App[input.Length];
            for (int i = 0; i < input.Length; i++)
            {
                jsonObj[i] = new App(input[i]);
            }
            return jsonObj;
        }

        /// <summary>
        /// The first five members are written for every entry, and the optional ones only when they
        /// are non-null, so a version, display or url that was absent on read stays absent on
        /// write.
        /// </summary>
        static void WriteJson(App[] json, IJSonWriter writer)
        {
            Logger.Info("Writing json object array to json writer");
            writer.WriteArrayBegin();
            for (int i = 0; i < json.Length; i++)
            {
                writer.WriteObjectBegin();
                writer.WriteMember("name", json[i].name);
                writer.WriteMember("img", json[i].img);
                writer.WriteMember("package", json[i].package);
                writer.WriteMember("activity", json[i].activity);
                writer.WriteMember("system", json[i].system);
                if (json[i].version != null) writer.WriteMember("version", json[i].version);
                if (json[i].display != null) writer.WriteMember("display", json[i].display);
                if (json[i].url != null) writer.WriteMember("url", json[i].url);
                if (json[i].appstore != null) writer.WriteMember("appstore", json[i].appstore);
                writer.WriteObjectEnd();
            }
            writer.WriteArrayEnd();
        }

        internal static void MergeJson(string originalJsonFile, string backupJsonFile)
        {
            Logger.Info("Merging " + originalJsonFile + " with " + backupJsonFile);
            StreamReader reader = new StreamReader(originalJsonFile);
            string jsonString = reader.ReadToEnd();
            reader.Close();

            JSonReader jreader = new JSonReader();
            // This parse is not guarded, so a malformed original file throws before anything is
            // written, and the file is left as it was.
            App[] jsonObj = getJson(jreader.ReadAsJSonObject(jsonString));

            reader = new StreamReader(backupJsonFile);
            jsonString = reader.ReadToEnd();
            reader.Close();

            jreader = new JSonReader();
            App[] jsonObjBackup = new App[0];
            // If the backup cannot be parsed, jsonObjBackup stays empty and the merge writes back
            // only the original entries.
            try
            {
                jsonObjBackup = getJson(jreader.ReadAsJSonObject(jsonString));
            }
            catch (Exception se)
            {
                Logger.Error("Backup json corrupt:");
                Logger.Error(se.ToString());
            }
            // Counting first sizes the merged array exactly. For example, 3 original entries and a
            // backup of 4 entries with 2 marked "0" give a length of 5: indices 0 to 2 hold the
            // originals and 3 to 4 the backups.
            int countNonSystem = 0;
            for (int i = 0; i < jsonObjBackup.Length; i++)
            {
                if (jsonObjBackup[i].system == "0")
                {
                    countNonSystem++;
                }
            }
            App[] jsonObjMerged = new App[jsonObj.Length + countNonSystem];
            int length = jsonObj.Length;
            int j = 0;
            // j is declared outside the loop because it carries on as the write index for the
            // appended backup entries.
            for (; j < length; j++)
            {
                jsonObjMerged[j] = jsonObj[j];
            }
            for (int i = 0; i < jsonObjBackup.Length; i++)
            {
                if (jsonObjBackup[i].system == "0")
                {
                    jsonObjMerged[j++] = jsonObjBackup[i];
                }
            }
            JSonWriter writer = new JSonWriter();
            WriteJson(jsonObjMerged, writer);
            // Overwrites the original file with the merged array; entries are not compared, so an
            // app present in both lists appears twice.
            StreamWriter jw = new StreamWriter(originalJsonFile);
            jw.Write(writer.ToString());
            jw.Close();
        }
    }
}
