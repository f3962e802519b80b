using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DravoVo;
using DravoVo.Utils;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The voice commands beside the recognizer: the shipped voice_commands/en.xml read as VoiceManager reads it, and
    /// a phrase heard under a command tag mapped to its entry, whose Command is the message VoiceManager sends.
    /// (VoiceManager itself holds a WPF window and doesn't load under Mono.)
    /// </summary>
    public class DravoVoVoiceCommandsTests
    {
        private static readonly string EnXml = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "voice_commands", "en.xml");

        [Fact]
        public void ARecognisedPhraseMapsToTheCommandItSends()
        {
            var dictionary = PhraseCommand.Read(EnXml, null);

            var heard = PhraseCommand.Find(dictionary, null, "WindowTextNoteOpen", "take a note");

            Assert.Equal(VoiceCommands.WindowTextNoteOpen, heard.Command);
            Assert.Equal("take a note", heard.Phrase);
        }

        [Fact]
        public void EnXmlNamesOnlyTheProgramsCommandsAndHidesTheSynonyms()
        {
            var names = typeof(VoiceCommands).GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => (string)f.GetValue(null)).ToList();
            var dictionary = PhraseCommand.Read(EnXml, new[] { "hide menu" });

            Assert.NotEmpty(dictionary);
            Assert.All(dictionary, c => Assert.Contains(c.Command, names));
            var colour = dictionary.Where(c => c.Command == VoiceCommands.DrawingColor1).ToList();
            Assert.Equal(new[] { "colour one", "color one" }, colour.Select(c => c.Phrase));
            Assert.Equal(new[] { false, true }, colour.Select(c => c.IsHidden));
            Assert.Single(colour.Select(c => c.Index).Distinct());
            Assert.Equal(new[] { "hide menu" }, dictionary.Where(c => c.IsPaused).Select(c => c.Phrase));
            Assert.Empty(PhraseCommand.Read(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml"), null));
        }

        [Fact]
        public void ASynonymMapsToItsOwnPhraseWhileUnknownOrPausedPhrasesMapToNothing()
        {
            var dictionary = PhraseCommand.Read(EnXml, null);

            Assert.Equal("color one", PhraseCommand.Find(dictionary, null, "drawingcolor1", "COLOR ONE").Phrase);
            Assert.Equal("colour one", PhraseCommand.Find(dictionary, null, VoiceCommands.DrawingColor1, "something else").Phrase);
            Assert.Null(PhraseCommand.Find(dictionary, null, "NoSuchCommand", "take a note"));
            Assert.Null(PhraseCommand.Find(dictionary, new[] { "take a note" }, VoiceCommands.WindowTextNoteOpen, "take a note"));
        }
    }
}
