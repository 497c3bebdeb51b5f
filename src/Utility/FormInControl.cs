/*
 * Hosts forms as borderless child controls of Target and shows one of them at a time, chosen by
 * its Name. Add turns a form into a child control and adds it once per name, Select hides every
 * child and shows the named one, and Current reports the first visible child. Every method except
 * Add reads Target.Controls, so Target has to be set before they are used.
 */
using System.Windows.Forms;
using System.Drawing;

namespace Utility
{
    public class FormInControl
    {
        private Control _target = null;

        public Control Target
        {
            get
            {
                return _target;
            }
            set
            {
                _target = value;
            }
        }

        public Color Background
        {
            get; set;
        } = SystemColors.Control;

        public FormInControl()
        {
            Target = null;
        }

        public FormInControl(Control target)
        {
            Target = target;
        }

        /// <summary>
        /// Checks direct children only; an empty or null name gives false.
        /// </summary>
        public bool ContainsByName(string form_name)
        {
            // 名前が不正なときは何もしない
            if( string.IsNullOrEmpty(form_name ) )
            {
                return false;
            }

            foreach(Control control in Target.Controls)
            {
                if(control.Name == form_name )
                {
                    return true;
                }
            }

            // ここに来た = 見つからなかった
            return false;
        }

        /// <summary>
        /// If several children share the name, the last one found is returned, and null when none
        /// matches.
        /// </summary>
        public Control GetControl(string form_name)
        {
            Control result = null;
            foreach( Control control in this.Target.Controls )
            {
                if( control.Name == form_name )
                {
                    result = control;
                }
            }
            return result;
        }

        /// <summary>
        /// A Form can join another control's Controls only when TopLevel is false. Forms start
        /// hidden until Select shows them, and a form whose name is already present is configured
        /// but not added.
        /// </summary>
        public void Add(Form form)
        {
            if( form == null )
            {
                throw new System.ArgumentNullException("form");
            }

            // 設定
            form.TopLevel = false;
            form.FormBorderStyle = FormBorderStyle.None;
            form.Visible = false;
            // Sized to Target when added, if there is one. Later resizes of Target are not followed.
            form.ClientSize = this.Target?.Size ?? form.ClientSize;
            form.BackColor = this.Background;

            // 登録されていない場合は追加
            if (Target != null && !ContainsByName(form.Name))
            {
                Target.Controls.Add(form);
            }
        }

        /// <summary>
        /// Returns the first visible child in Controls order, or null; after a Select this is the
        /// selected form.
        /// </summary>
        public Control Current()
        {
            Control result = null;
            foreach(Control control in Target.Controls)
            {
                if(control.Visible)
                {
                    result = control;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// An unknown name changes nothing. Otherwise every child of Target is hidden, including
        /// controls not added through Add.
        /// </summary>
        public void Select(string form_name)
        {
            if( !ContainsByName( form_name))
            {
                return;
            }

            Control select_control = null;
            foreach (Control control in Target.Controls)
            {
                if(control.Name == form_name)
                {
                    select_control = control;
                }
                control.Visible = false;
            }

            if(select_control != null)
            {
                select_control.Visible = true;
            }
        }
    }
}
