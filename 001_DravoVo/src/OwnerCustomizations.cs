using System;
using System.Windows.Media.Imaging;
using DravoVo.License;
using DravoVo.Utils;

namespace DravoVo
{
    public class OwnerCustomizations
    {
        /// <summary>
        /// Each call allocates a new instance and loads a new logo image. Nothing is cached, so
        /// callers that need one shared profile must keep the returned object.
        /// </summary>
        public static OwnerCustomizations GetSmartCustomizations()
        {
            var customizations = new OwnerCustomizations();

            var melvinorImage = new BitmapImage();
            // UriSource has to be set between BeginInit and EndInit, because the image takes its
            // source when EndInit runs and WPF rejects changes to it afterwards.
            melvinorImage.BeginInit();
            // The pack URI points to a resource compiled into the DravoVo assembly, so the image
            // has to be built into that assembly as a resource.
            melvinorImage.UriSource = new Uri(@"pack://application:,,,/DravoVo;component/Images/melvinor.png");
            melvinorImage.EndInit();
            melvinorImage.TryFreeze();

            customizations.EnableSOLRITRA = true;
            customizations.Logo = melvinorImage;
            customizations.TrayIconName = "Smart_tray.ico";
            customizations.OneLinkToPngName = "SMART_onlink_to.png";
            customizations.WebSite = "https://home.melvinor.com";
            customizations.DisplayAppName = "DravoVo";
            customizations.AppName = "DravoVo";
            customizations.RegNameKey = "SMART Technologies";
            // The end year comes from the local clock when the factory runs, so the text moves on
            // when the year turns, without a rebuild.
            customizations.Copyright = "© Copyright 2016 - " + DateTime.Now.Year + " Northwind Systems Inc";
            customizations.DemoVersionType = VersionType.CONNECTED;
            return customizations;
        }
        /// <summary>
        /// An instance made with new instead of a factory starts with null strings and a null logo,
        /// false for the flag, and the enum's default value for DemoVersionType.
        /// </summary>
        private BitmapImage _logo;
        public BitmapImage Logo { get { return _logo; } set { _logo = value; } }
        private string _webSite;
        public string WebSite { get { return _webSite; } set { _webSite = value; } }
        private string _copyright;
        public string Copyright { get { return _copyright; } set { _copyright = value; } }
        private string _displayAppName;
        public string DisplayAppName { get { return _displayAppName; } set { _displayAppName = value; } }
        private string _trayIconName;
        public string TrayIconName { get { return _trayIconName; } set { _trayIconName = value; } }
        private string _oneLinkToPngName;
        public string OneLinkToPngName { get { return _oneLinkToPngName; } set { _oneLinkToPngName = value; } }

        private bool _enableSOLRITRA;
        public bool EnableSOLRITRA { get { return _enableSOLRITRA; } set { _enableSOLRITRA = value; } }

        private string _appName;
        public string AppName { get { return _appName; } set { _appName = value; } }
        
        private string _regNameKey;
        public string RegNameKey { get { return _regNameKey; } set { _regNameKey = value; } }
        private VersionType _demoVersionType;
        public VersionType DemoVersionType { get { return _demoVersionType; } set { _demoVersionType = value; } }

        public static OwnerCustomizations GetGalvitiaCustomizations()
        {
            var customizations = new OwnerCustomizations();
            var galvitiaImage = new BitmapImage();
            galvitiaImage.BeginInit();
            galvitiaImage.UriSource = new Uri(@"pack://application:,,,/DravoVo;component/Images/galvitia.png");
            galvitiaImage.EndInit();
            galvitiaImage.TryFreeze();

            customizations.EnableSOLRITRA = true;
            customizations.Logo = galvitiaImage;
            customizations.TrayIconName = "Magic_tray.ico";
            customizations.OneLinkToPngName = "GALVITIA_onlink_to.png";
            customizations.WebSite = "https://www.galvitia.com";
            customizations.DisplayAppName = "GalviTia WorkSpace";
            customizations.AppName = "GalviTiaWorkSpace";
            customizations.RegNameKey = "GalviTia";
            customizations.Copyright = "© Copyright 2016 - " + DateTime.Now.Year + " GalviTia Holding Ltd";
            customizations.DemoVersionType = VersionType.CONNECTED;
            return customizations;
        }
    }
}
