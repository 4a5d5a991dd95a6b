/*
 * Setup assigns TemplateView's four static delegate hooks so the view's tag lookup, template
 * deletion, search and thumbnail loading call IOManager and EntityQueries.
 */
using DRWPF.SydeRio;
using DRWPF.HighLevel;
using Microsoft.Win32;
using FenvaRo.Data;
using Publisher;
using ST.HighLevel;
using ST.Settings;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;

namespace FenvaRo
{
    public static class WebServiceHelper
    {
        public static void Setup()
        {
            DRWPF.ControlLibrary.TemplateView.GetTags = IOManager.GetTags;
            DRWPF.ControlLibrary.TemplateView.DeleteTemplateById = EntityQueries.DeleteTemplate;
            DRWPF.ControlLibrary.TemplateView.Search = IOManager.SearchForTemplates;
            DRWPF.ControlLibrary.TemplateView.GetTemplateThumbnails = IOManager.GetTemplateThumbnails;
        }
    }
}
