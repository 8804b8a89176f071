using System.Collections.Generic;

namespace Mp3ReleaserModern
{
    /// <summary>
    /// The settings read from and written to config.json by System.Text.Json.
    /// </summary>
    public class ConfigData
    {
        public List<string>? VaOst { get; set; }
        public List<string>? Type { get; set; }
        public List<string>? Source { get; set; }
        public List<string>? Language { get; set; }
        public List<string>? Year { get; set; }
        public List<string>? Labels { get; set; }
        public List<string>? Genre { get; set; }
        public List<string>? SubGenre { get; set; }
        public List<string>? Country { get; set; }

        public string? SelectedTheme { get; set; }
        public string? SelectedLanguage { get; set; }
        public string? NfoViewerBackgroundMode { get; set; }

        public bool UseWhitePreviewBackground { get; set; }
        public bool ClassicRenderEnabled { get; set; }
        public bool NfoViewerLinksEnabled { get; set; } = true;
        public bool NfoViewerUnderlineLinks { get; set; } = true;
        public bool NfoViewerShowFilenameInTitle { get; set; }
        public bool NfoViewerSaveAsButtonEnabled { get; set; }
        public bool NfoViewerCustomIconEnabled { get; set; }
        public bool SeparateTaskbarGroups { get; set; }

        public double? NfoViewerWindowLeft { get; set; }
        public double? NfoViewerWindowTop { get; set; }
        public double? NfoViewerWindowWidth { get; set; }
        public double? NfoViewerWindowHeight { get; set; }
    }
}
