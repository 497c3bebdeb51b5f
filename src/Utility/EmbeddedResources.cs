/*
 * Loads images embedded in the assembly that contains this class, and can set one as a form's
 * background, resizing the form's client area to the image.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Utility
{
    public class EmbeddedResources
    {
        private Assembly _my_assembly = null;
        protected Assembly MyAssembly
        {
            get
            {
                if (_my_assembly == null)
                {
                    // GetExecutingAssembly is the assembly holding this code, so resource names
                    // have to be manifest names of resources embedded there.
                    _my_assembly = Assembly.GetExecutingAssembly();
                }
                return _my_assembly;
            }
        }

        public EmbeddedResources()
        {
        }

        public Bitmap GetBitmap(string resource_name)
        {
            // No resource of that name gives null, which SetFormBackground skips.
            System.IO.Stream stream = MyAssembly.GetManifestResourceStream(resource_name);
            // The stream is left open, since a Bitmap made from a stream keeps needing it.
            return stream == null ? null : new Bitmap(stream);
        }

        public void SetFormBackground(Form form, string resource_name)
        {
            if (form == null)
            {
                throw new ArgumentNullException("form");
            }

            Bitmap bitmap = GetBitmap(resource_name);
            if (bitmap != null)
            {
                form.BackgroundImage = bitmap;
                form.ClientSize = form.BackgroundImage.Size;
                form.Update();
            }
        }
    }
}
