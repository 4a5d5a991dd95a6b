/*
 * WPF helpers: subscribing to dependency-property changes, walking up the visual or logical tree
 * to find ancestors of a type, finding the control of a type under the mouse, and building paths,
 * text blocks and an open-file dialog. The tree walks never test the starting element itself, so
 * the cursor helpers check the element under the mouse first and only then search its ancestors.
 * Text blocks and GenerateFontFamily use the same MusSymb family name that Font_SL builds.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.ComponentModel;
using System.Windows.Controls;
using DRWPF;
using System.Windows.Input;

namespace DRWPF.SydeRio
{
    public static class GenMethods_Silverlight
    {

        public static void RegisterForNotification(DependencyProperty propertyName, FrameworkElement element, EventHandler callback)
        {
            //Text Binding is not in material design, so do this: http://stackoverflow.com/questions/1560715/how-do-i-get-a-textbox-to-go-to-databinding-on-keyup-instead-of-lostfocus
            var prop = DependencyPropertyDescriptor.FromProperty(propertyName, element.GetType());
            if (prop != null)
                prop.AddValueChanged(element, callback);
        }

        public static T GetHighestParentOfType<T>(this DependencyObject child) where T : DependencyObject
        {
            // Walks to the top of the visual tree and keeps the last match, which gives the
            // outermost ancestor of type T rather than the nearest. The child itself is never
            // tested, and null is returned when there is no match.
            var parentObject = child;
            T last = null;
            do
            {
                parentObject = VisualTreeHelper.GetParent(parentObject);
                if (parentObject != null && (parentObject) is T)
                {
                    last = (parentObject) as T;
                }
            } while(parentObject != null);

            return last;
        }

        public static T GetFirstParentOfType<T>(this DependencyObject child, bool visualTrueLogicalFalse = true) where T : DependencyObject
        {
            var ret = GetFirstParentOfType_AnyType<T>(child, visualTrueLogicalFalse);
            // The search below matches on T, so the cast only changes the static type.
            return ret == null ? null : ret as T;
        }

        /// <summary>
        /// T has no constraint here, so an interface type can be searched for. The nearest matching
        /// ancestor is returned and the child itself is skipped; the flag chooses the visual tree
        /// or the logical tree.
        /// </summary>
        public static DependencyObject GetFirstParentOfType_AnyType<T>(this DependencyObject child, bool visualTrueLogicalFalse = true)
        {
            var parentObject = child;

            do
            {
                if (visualTrueLogicalFalse)
                {
                    parentObject = VisualTreeHelper.GetParent(parentObject);
                }
                else
                {
                    parentObject = LogicalTreeHelper.GetParent(parentObject);
                }

                if (parentObject != null && (parentObject) is T)
                {
                    return parentObject;
                }
            } while (parentObject != null);

            return null;
        }
        
        public static Path GeneratePath(this Geometry data, Color? colour)
        {
            var ret = new Path();
            ret.Data = data;
            // With a null colour the Fill is left unset.
            if (colour != null) ret.Fill = new SolidColorBrush((Color)colour);
            return ret;
        }
        public static TextBlock GenerateTextBlock(bool explicitlySetStyle = false)
        {
            var ret = new TextBlock();
            // The family is the MusSymb name alone, without a fallback list.
            ret.FontFamily = GenerateFontFamily();
            // The resource indexer returns null for a missing key, and the as-cast gives null for
            // a non-Style value, so in either case the Style stays unset.
            if (explicitlySetStyle) ret.Style = Application.Current.Resources["Style_tbl_Explicit"] as Style;

            return ret;
        }

        public static FontFamily GenerateFontFamily()
        {
            return new FontFamily(Font_SL.MusSymbString);
        }

        #region Get Child Controls
            public static bool ControlTypeUnderCursor<T>(MouseEventArgs e) where T : DependencyObject
            {
                // Returns true when the element directly under the mouse, or any ancestor of it,
                // is a T.
                IInputElement mouseOver = Mouse.DirectlyOver as IInputElement;
                if (mouseOver == null) return false;
                if (mouseOver is T) return true;
                // This walk goes through the visual tree, or the logical tree for content elements.
                return (mouseOver as DependencyObject).GetFirstParentOfType<T>(mouseOver is Visual || mouseOver is System.Windows.Media.Media3D.Visual3D) != null;
            }

            public static T GetControlTypeUnderCursor<T>() where T : DependencyObject
            {
                IInputElement mouseOver = Mouse.DirectlyOver as IInputElement;
                // Same search as ControlTypeUnderCursor, but it returns the matching element, or
                // null when there is none.
                if (mouseOver == null) return null;
                if (mouseOver is T) return mouseOver as T;
                return (mouseOver as DependencyObject).GetFirstParentOfType<T>(mouseOver is Visual || mouseOver is System.Windows.Media.Media3D.Visual3D);
            }
        #endregion

        /// <summary>
        /// An open dialog for project files on the file system.
        /// </summary>
        public static Microsoft.Win32.OpenFileDialog GenerateOpenFileDialog_FileSys()
        {
            // Single-file selection, using the project extension and filter from IOManager.
            var ofd = new Microsoft.Win32.OpenFileDialog();
            ofd.DefaultExt = DRWPF.HighLevel.IOManager.ProjectFileExtension;
            ofd.Filter = DRWPF.HighLevel.IOManager.ProjectFileFilter;
            ofd.Multiselect = false;
            return ofd;
        }
    }
}
