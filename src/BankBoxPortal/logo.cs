/*
 * Keeps a logo image object for a company id and exposes it through Source. The image is rebuilt
 * whenever the id changes or Update is called, and a null or empty id clears it to null instead.
 */
using System;
using CT;
using static CT.ImageSupport;

namespace BankBoxPortal
{
    public class Logo
    {
        public object Source
        {
            get
            {
                return bmi;
            }
        }

        public string companyid
        {
            get
            {
                return _cid;
            }
            set
            {
                // Assigning the same id again skips the rebuild; call Update to force one.
                if (string.Equals(_cid, value))
                    return;
                _cid = value;
                CreateImage();
            }
        }
        public void Update()
        {
            CreateImage();
        }
        void CreateImage()
        {
            if (string.IsNullOrEmpty(_cid))
            {
                bmi = null;
                return;
            }
            _CreateImage();
        }

        internal string LogoResource
        {
            get
            {
                return Values.LogoFor(_cid);
            }
        }
        void _CreateImage()
        {
            // The id is turned into a resource value first, and the image is whatever the delegate
            // returns for it.
            bmi = CT.ImageSupport.CreateImage.Invoke(LogoResource); 
        }

        object bmi = null;
        string _cid = null;
    }
}
