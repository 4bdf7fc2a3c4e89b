using System.Collections.Generic;
using ZALNERO.Interfaces;

namespace ZALNERO.Auth.Pictograph
{
    public interface IPictograph
    {
        // One grid per round; cookie goes back unchanged to VerifyUser.
        PictographGrid[] LoadPictures(IUser user, ISettings settings, out string cookie);

        // An empty PasswordRecoverid verifies a sign-in, any other value a password recovery step.
        bool VerifyUser(IUser user, ISettings settings, string cookie, List<string> selectedIDs, string PasswordRecoverid);
    }

    public interface IPictographData
    {
        string URL { get; }
        string ID { get; }
        string AltText { get; }
    }

    public class PictographData : IPictographData
    {
        public PictographData(string url, string id, string altText)
        {
            URL = url;
            ID = id;
            AltText = altText;
        }

        public string URL { get; }
        public string ID { get; }
        public string AltText { get; }
    }

    public class PictographGrid : List<IPictographData>
    {
    }
}
