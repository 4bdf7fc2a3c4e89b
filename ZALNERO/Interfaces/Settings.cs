using System;
using System.Collections.Generic;
using System.IO;

namespace ZALNERO.Interfaces
{
    /// <summary>
    /// Sectioned name/value store ("A/B/C" paths), exported and imported in INI form.
    /// </summary>
    public interface ISettings
    {
        void ExportSettings(string section, Stream value);
        void ImportSettings(Stream value);
        void AppendSettings(Stream value);
        IEnumerator<string> GetSectionNames(string section);
        IEnumerator<string> GetValueNames(string section);
        bool SectionExists(string section);
        bool SettingExists(string section, string name);
        bool GetSettingAsBool(string section, string name);
        byte[] GetSettingAsBytes(string section, string name);
        int GetSettingAsInt32(string section, string name);
        long GetSettingAsInt64(string section, string name);
        string GetSettingAsString(string section, string name);
        bool LoadSettingIntoStream(string section, string name, Stream value);
        void SetSettingAsBool(string section, string name, bool value);
        void SetSettingAsBytes(string section, string name, byte[] value);
        void SetSettingAsInt32(string section, string name, Int32 value);
        void SetSettingAsInt64(string section, string name, Int64 value);
        void SetSettingAsString(string section, string name, string value);
        void SetSettingFromStream(string section, string name, Stream value);
    }

    /// <summary>
    /// Copying and clearing of the data classes.
    /// </summary>
    public interface ITransfer
    {
        object DeepCopy();
        object ShallowCopy();
        void Clear();
    }

    public interface ILog
    {
        void Debug(string message);
        void Error(string message);
        void Information(string message);
        void Trace(Guid id, string message);
        void Trace(string message);
        void Warning(string message);
    }
}
