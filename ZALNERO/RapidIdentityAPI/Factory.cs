/*
 * Creates the program's service objects, choosing each implementation from a map of role keys to
 * "library;class" strings. The map comes from settings: an ISettings object, a config file path, a
 * stream, or the default Server.configuration file. LoadConfig turns the Communications/comclass
 * and Client/class values into "server" and "client" entries, and a caller may also pass the map
 * directly. Each creation method looks up its entry, falls back to a built-in default string
 * otherwise, and resolves it through InstantiateAPI, which logs the request and hands it to
 * ClassLoader.
 */
using System;
using System.Collections.Generic;
using System.IO;

using ZALNERO.Interfaces;
using ZALNERO.Classes;

namespace ZALNERO.RapidIdentityAPI
{
    public class Factory : IFactory, IFactory2
    {
        /// <summary>
        /// Maps role keys to "library;class" strings; LoadConfig never adds "log", so that entry
        /// only comes from a map given to the constructor.
        /// </summary>
        Dictionary<string, string> _classList;
        /// <summary>
        /// Settings that built this factory; stays null when a class map is passed to the
        /// constructor.
        /// </summary>
        ISettings _settings;

        public const string section_ClientAPI = "Client";
        public const string section_Server = "Communications";
        public const string key_Logging = "log";
        public const string key_ServerAPI = "comclass";
        public const string key_ClientAPI = "class";

        public const string ck_ServerAPIClass = "server";

        public const string ck_ClientAPIClass = "client";

        const string client_api_class = "ZALNERO.Client.dll;ZALNERO.Client.API";
        const string cred_client_api_class = "ZALNERO.Client.dll;ZALNERO.Client.CredAPI";

        const string server_api_class = "ZALNERO.Server.dll;ZALNERO.Communications.Rest";

        const string account_helper = "credHelper";

        public Factory(ISettings settings)
        {
            // The settings are exported into memory so the same LoadConfig path serves settings
            // objects, files and streams.
            MemoryStream mem = new MemoryStream();

            settings.ExportSettings(string.Empty, mem);

            // Rewinds after the export has written; without it the import would start at the end
            // and read nothing.
            mem.Position = 0;

            this.LoadConfig(mem);
        }


        public Factory(string configFile)
        {
            this.LoadByConfigFile(configFile);
        }

        void LoadByConfigFile(string configFile)
        {
            // A missing path falls back to the install folder, keeping only the file name, so a
            // missing "conf/Server.configuration" is looked up as Server.configuration in the
            // install folder.
            if (!File.Exists(configFile))
            {
                string InstallFolder = Utilities.InstallFolder(null);

                if (String.IsNullOrEmpty(Path.GetDirectoryName(configFile)))
                {
                    configFile = Path.Combine(InstallFolder, configFile);
                }
                else
                {
                    string FileName = Path.GetFileName(configFile);

                    configFile = Path.Combine(InstallFolder, FileName);
                }
            }

            // If the file is absent even in the install folder, opening it throws
            // FileNotFoundException.
            FileStream stream = new FileStream(configFile, FileMode.Open, FileAccess.Read);

            this.LoadConfig(stream);
        }

        void LoadConfig(Stream data)
        {
            this._settings = this.NewConfiguration(data);


            // old configuration structures are not supported

            string APIClassName = this._settings.GetSettingAsString(section_Server, key_ServerAPI);

            string ClientAPIClassName = string.Empty;


            // The Client section is optional, so server-only configurations leave the client entry
            // out.
            if (_settings.SectionExists(section_ClientAPI))
            {
                ClientAPIClassName = _settings.GetSettingAsString(section_ClientAPI, key_ClientAPI);
            }


            // A new map replaces any earlier one; the two keys differ, so Add cannot hit a
            // duplicate.
            this._classList = new Dictionary<string, string>();

            // The server entry is added only when its setting is present.
            if (!string.IsNullOrEmpty(APIClassName))
            {
                this._classList.Add(ck_ServerAPIClass, APIClassName);
            }

            // compatible with scenarios where the client class is not needed

            if (!string.IsNullOrEmpty(ClientAPIClassName))
            {

                this._classList.Add(ck_ClientAPIClass, ClientAPIClassName);

            }
        }

        public Factory(Stream configFile)
        {
            this.LoadConfig(configFile);
        }

        /// <summary>
        /// dictionary with API configuration
        /// </summary>
        /// <param name="classList">if null then load by the deafult config file (Server.configuration)</param>
        public Factory(Dictionary<string, string> classList = null)
        {
            // A non-null map is used as given and no settings are loaded, so CurrentConfiguration
            // returns null and NewDefaultCrypto and NewLocalAccountHelper read the default file.
            this._classList = classList;

            // Loading the default file replaces the null map with one built from that file's
            // settings.
            if (classList == null)
            {
                this.LoadByConfigFile("Server.configuration");
            }
        }



        /*
         * Client API 
         * 
         */


        public IAuthPolicies NewAuthPolicies()
        {
            return new UserPolicies();
        }

        public IAuthPolicy NewAuthPolicy()
        {
            return new UserPolicy();
        }

        public IAuthAgreement NewAuthAgreement()
        {
            return new UserAgreement();
        }


        public IRapidIdentityClient NewClientInstance(string platformName = "")
        {
            // A configured client class takes precedence; otherwise the built-in client API
            // default is loaded.
            if (this._classList != null && this._classList.ContainsKey(ck_ClientAPIClass))
            {
                string apiClassDLL = this._classList[ck_ClientAPIClass];

                return this.InstantiateAPI(apiClassDLL, platformName) as IRapidIdentityClient;
            }


            // load client API defaults
            return InstantiateAPI(Factory.client_api_class, platformName) as IRapidIdentityClient;
        }

        /* since we need to create a new credential client its easier to derive  clean instance of the client object */
        public IAuthentication NewCredClientInstance(string platformName = "")
        {
            // The same "client" entry serves both this and NewClientInstance; only the fallback
            // differs, which here is the credential client class.
            if (this._classList != null && this._classList.ContainsKey(ck_ClientAPIClass))
            {
                string apiClassDLL = this._classList[ck_ClientAPIClass];

                return this.InstantiateAPI(apiClassDLL, platformName) as IAuthentication;
            }

            // load client credential client API defaults

            return InstantiateAPI(Factory.cred_client_api_class, platformName) as IAuthentication;
        }


        /*
         * API & Client API 
         */

        public ISettings NewConfiguration(Stream data)
        {
            // A null stream gives empty settings rather than an error.
            ISettings configuration = new Settings();

            if (data != null)
            {
                configuration.ImportSettings(data);
            }

            return configuration;
        }

        /* get the configuration that was used to create this object */

        public ISettings CurrentConfiguration()
        {
            return this._settings;
        }

        public ILog NewLogInstance()
        {
            // A configured logging class is loaded through ClassLoader with a fresh CommonLog as
            // its logger; without a "log" entry a plain CommonLog is returned.
            if (this._classList != null && this._classList.ContainsKey(Factory.key_Logging))
            {
                string apiClassDLL = this._classList[Factory.key_Logging];

                return ClassLoader.InstantiateAPI(apiClassDLL, string.Empty, new CommonLog()) as ILog;
            }

            // load defaults

            return new CommonLog();
        }


        /* Server API and Client API Cred helpers will use this method */

        public IRapidIdentityAPI NewServerInstance()
        {
            // If the loaded class does not implement IRapidIdentityAPI, the as cast yields null
            // instead of throwing.
            if (this._classList != null && this._classList.ContainsKey(ck_ServerAPIClass))
            {
                string apiClassDLL = this._classList[ck_ServerAPIClass];

                return this.InstantiateAPI(apiClassDLL) as IRapidIdentityAPI;
            }

            // load defaults

            return InstantiateAPI(Factory.server_api_class) as IRapidIdentityAPI;
        }

        public IEnrollment NewServiceInstance()
        {
            // Reuses the "server" entry, so one configured class must serve as both server API and
            // enrollment service.
            if (this._classList != null && this._classList.ContainsKey(ck_ServerAPIClass))
            {
                string apiClassDLL = this._classList[ck_ServerAPIClass];

                return this.InstantiateAPI(apiClassDLL) as IEnrollment;
            }


            return InstantiateAPI(Factory.server_api_class) as IEnrollment;
        }



        public IUser NewUser()
        {
            return new User();
        }

        /* messy interim solution */
        public object InstantiateAPI(string apiLibraryAndClassName, string platformName = "")
        {
            // Each call builds its own log instance before loading the requested class.
            ILog log = this.NewLogInstance();


            log.Debug("InstantiateAPI => apiLibraryAndClassName: " + apiLibraryAndClassName + " | platformName: " + platformName);


            return ClassLoader.InstantiateAPI(apiLibraryAndClassName, platformName, log);
        }

        public ICrypto NewDefaultCrypto()
        {
            // Reads from the stored settings; a factory built from a class map alone has none, and
            // reads the default configuration file.
            string libraryAndClassName = (this._settings ?? new Factory().CurrentConfiguration()).GetSettingAsString("credCrypto", "default");

            return this.InstantiateAPI(libraryAndClassName) as ICrypto;
        }

        public ILocalAccountControl NewLocalAccountHelper(string valueName = "windows")
        {
            // Reads the credHelper section under the key given by valueName, which defaults to
            // "windows".
            string libraryAndClassName = (this._settings ?? new Factory().CurrentConfiguration()).GetSettingAsString(account_helper, valueName);

            return this.InstantiateAPI(libraryAndClassName, String.Empty) as ILocalAccountControl;
        }
    }
}
