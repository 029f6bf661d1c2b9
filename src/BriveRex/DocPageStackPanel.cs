/*
 * A StackPanel that serves as a document page by forwarding each property lookup to an
 * IPullPropertySource stored in FormPage.FICProperty. Form number, page number, permissions and
 * context are pulled by fixed names and cast, falling back to 0, empty or null when no source is
 * set.
 */
using CT;
using System.Windows;
using System.Windows.Controls;

namespace BriveRex
{
    public class DocPageStackPanel : StackPanel, IDocPage, IPullPropertySource
    {

        public IPullPropertySource FIC
        {
            // Any stored value that is not an IPullPropertySource reads back as null.
            get { return GetValue(FormPage.FICProperty) as IPullPropertySource; }
            set { SetValue(FormPage.FICProperty, value); }
        }

        public int FormNumber
        {
            get
            {
                IPullPropertySource fic = FIC;
                if (fic == null)
                    return 0;
                // A null or non-int result falls back to 0 through the int? cast.
                return (fic.Pull(null, "NumberAsForm") as int?) ?? 0;
            }
        }

        public int PageNumber
        {
            get
            {
                IPullPropertySource fic = FIC;
                if (fic == null)
                    return 0;
                return (fic.Pull(null, "PageNumber") as int?) ?? 0;
            }
        }

        public string Permissions
        {
            get
            {
                IPullPropertySource fic = FIC;
                if (fic == null)
                    return string.Empty;
                // With a source set, a non-string value yields null rather than empty.
                return fic.Pull(null, "Permissions") as string;
            }
        }

        public CTDataProviderBase Context
        {
            get
            {
                IPullPropertySource fic = FIC;
                if (fic == null)
                    return null;
                return fic.Pull(null, "Context") as CTDataProviderBase;
            }
        }

        public object Pull(IMarkDirty m, string propertyname)
        {
            IPullPropertySource fic = FIC;
            if (fic == null)
                return null;
           // Passes the dirty marker through unchanged.
           return fic.Pull(m, propertyname);
        }
    }
}
