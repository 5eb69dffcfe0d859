/*
 * Runs the built Navigateur.exe under mono in a fresh directory for each test, then drives its
 * window from outside with xdotool clicks and keys. Results are read back through the clipboard
 * with xclip, or from the files the program writes. Each test first calls Lancer, which fixes the
 * ini content and sets the environment that makes Mono load the stub browser engine. Next it calls
 * Attendre("Form1"), whose window id goes into fenetre, which Cliquer needs. Dispose kills the
 * process if it is still running and deletes the directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Navigateur.Tests
{
    /// <summary>
    /// Chaque test lance Navigateur.exe sous Mono comme la commande de démarrage du README, avec son
    /// propre sudokuoffice.ini et HOME dans un dossier temporaire, et le pilote avec xdotool sur
    /// l'écran Xvfb où tourne openbox.
    /// </summary>
    public class NavigateurTests : IDisposable
    {
        // Abscisses des contrôles dans la fenêtre; ils sont tous sur la ligne y = 12.
        private const int Liste = 150, Url = 600, Go = 895, Telecharger = 985, Annuler = 1100;
        /// <summary>
        /// Climbs four levels from the test output folder, e.g. root/tests/bin/Debug/&lt;tfm&gt;/
        /// gives root, where both src and stubs builds are found.
        /// </summary>
        private static readonly string racineProjet = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        private string dossier;
        private string fenetre;
        private Process programme;

        public NavigateurTests()
        {
            // A new directory per test serves as HOME, holds the copied exe and receives
            // StockeSource.ini, so tests never see each other's files.
            dossier = Directory.CreateTempSubdirectory("navigateur").FullName;
        }

        public void Dispose()
        {
            // Tests that end by the window closing leave no running process, so Kill is only
            // reached when a test stopped early.
            if (programme != null && !programme.HasExited)
                programme.Kill();
            Directory.Delete(dossier, true);
        }

        /// <summary>
        /// The tests expect the program to write this file at the root of the HOME it was given.
        /// </summary>
        private string StockeSource => Path.Combine(dossier, "StockeSource.ini");

        private void Lancer(string contenuIni)
        {
            string exe = Path.Combine(dossier, "app", "Navigateur.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            // The exe is copied into its own app folder so that sudokuoffice.ini, written next to
            // it, is the one it reads.
            File.Copy(Path.Combine(racineProjet, "src/bin/Debug/net48/Navigateur.exe"), exe);
            // Null leaves no ini at all, to test the missing-file path; an empty string writes an
            // empty file.
            if (contenuIni != null)
                File.WriteAllText(Path.Combine(dossier, "app", "sudokuoffice.ini"), contenuIni);
            ProcessStartInfo depart = new ProcessStartInfo("mono", exe);
            depart.Environment["HOME"] = dossier;
            // Mono's IO mapping makes file paths case-insensitive and accepts backslashes.
            depart.Environment["MONO_IOMAP"] = "all";
            depart.Environment["MONO_BROWSER_ENGINE"] = "webkit";
            // With the webkit engine chosen, Mono looks up the Mono.WebKit assembly, and MONO_PATH
            // points it at the stub's build.
            depart.Environment["MONO_PATH"] = Path.Combine(racineProjet, "stubs/mono-webkit/bin/Debug/net48");
            programme = Process.Start(depart);
        }

        private static string Commande(string nom, params string[] arguments)
        {
            ProcessStartInfo depart = new ProcessStartInfo(nom, arguments);
            depart.RedirectStandardOutput = true;
            using (Process commande = Process.Start(depart))
            {
                // Output is read asynchronously before waiting, so a child that fills the pipe
                // cannot block while the test waits for it to exit.
                Task<string> sortie = commande.StandardOutput.ReadToEndAsync();
                // Each tool gets 20 seconds; past that it is killed and the timeout names the full
                // command line.
                if (!commande.WaitForExit(20000))
                {
                    commande.Kill();
                    throw new TimeoutException(nom + " " + string.Join(" ", arguments));
                }
                return sortie.Result;
            }
        }

        // Attend qu'une fenêtre de ce titre s'affiche. xdotool s'arrête sans rien trouver quand une
        // autre fenêtre disparaît pendant sa recherche, d'où la nouvelle tentative.
        private static string Attendre(string titre)
        {
            for (int i = 0; i < 10; i++)
            {
                // With --sync, xdotool waits until a match exists. The ^…$ anchors stop "OK" or
                // "Form1" from matching longer titles, and only the first id of the output is
                // kept, which is "" when nothing was printed.
                string fenetre = Commande("xdotool", "search", "--sync", "--onlyvisible", "--name", "^" + titre + "$").Split('\n')[0];
                if (fenetre != "")
                    return fenetre;
            }
            throw new TimeoutException(titre);
        }

        private void Cliquer(int x)
        {
            // Coordinates are relative to the window, on the row y = 12 where every control sits.
            Commande("xdotool", "mousemove", "--window", fenetre, x.ToString(), "12", "click", "1");
        }

        // Copie le texte du contrôle qui a le focus et le lit dans le presse-papiers.
        private static string Copier()
        {
            // A unique marker is put in the clipboard first, so stale content cannot be taken for
            // the copied text.
            string marque = Guid.NewGuid().ToString();
            using (Process xclip = Process.Start(new ProcessStartInfo("xclip", "-i -selection clipboard") { RedirectStandardInput = true }))
            {
                xclip.StandardInput.Write(marque);
                xclip.StandardInput.Close();
                xclip.WaitForExit();
            }
            Commande("xdotool", "key", "ctrl+a", "ctrl+c");
            // Polls up to 100 times, 100 ms apart (about 10 seconds plus command time), until the
            // clipboard differs from the marker.
            for (int i = 0; i < 100; i++)
            {
                string texte = Commande("xclip", "-o", "-selection", "clipboard");
                if (texte != marque)
                    return texte;
                Thread.Sleep(100);
            }
            throw new TimeoutException("presse-papiers");
        }

        private void AttendreLaFin()
        {
            Assert.True(programme.WaitForExit(20000), "la fenêtre ne s'est pas fermée");
        }

        [Fact]
        public void Demarrage_ListeLesEntetesDeSection_EtLeChoixRemplitLUrl()
        {
            // Lists two entries, "Sites" and the unclosed "[abc", while the key line is left out.
            // The first Down selects Sites; the second moves from Sites to abc.
            Lancer("[Sites]\ncle=[valeur]\n\n[abc\n");
            fenetre = Attendre("Form1");
            Cliquer(Liste);
            Commande("xdotool", "key", "Down");
            Cliquer(Url);
            Assert.Equal("Sites", Copier());
            Cliquer(Liste);
            Commande("xdotool", "key", "Down");
            Cliquer(Url);
            Assert.Equal("abc", Copier());
        }

        [Fact]
        public void Demarrage_SansFichierIni_AfficheLErreurEtOuvreAvecUneListeVide()
        {
            Lancer(null);
            // The error box, titled OK, is copied whole and must name the missing ini.
            Attendre("OK");
            Assert.Contains("sudokuoffice.ini", Copier());
            Commande("xdotool", "key", "Return");
            fenetre = Attendre("Form1");
            Cliquer(Liste);
            // Down on an empty list selects nothing, so the URL field stays empty and typing z
            // gives exactly "z".
            Commande("xdotool", "key", "Down");
            Cliquer(Url);
            Commande("xdotool", "type", "z");
            Assert.Equal("z", Copier());
        }

        [Fact]
        public void Go_AfficheLAdresseFinaleQuandLaPageEstChargee()
        {
            using (HttpListener serveur = new HttpListener())
            {
                // Random.Next's upper bound is exclusive, so the port is 20000 to 59999.
                string adresse = "http://127.0.0.1:" + new Random().Next(20000, 60000) + "/";
                serveur.Prefixes.Add(adresse);
                serveur.Start();
                Task.Run(async () =>
                {
                    while (true)
                    {
                        HttpListenerContext contexte = await serveur.GetContextAsync();
                        // /ancienne answers with a redirect to /grille; every request also gets
                        // the same small page as its body.
                        if (contexte.Request.Url.AbsolutePath == "/ancienne")
                            contexte.Response.Redirect(adresse + "grille");
                        contexte.Response.Close(Encoding.UTF8.GetBytes("<html>grille</html>"), false);
                    }
                });
                Lancer("");
                fenetre = Attendre("Form1");
                // Un champ vide ne fait rien : sinon l'exception ouvrirait une boîte devant la fenêtre.
                Cliquer(Go);
                // Une adresse sans schéma montre l'erreur et laisse la fenêtre ouverte.
                Cliquer(Url);
                Commande("xdotool", "type", "www.exemple.fr");
                Cliquer(Go);
                Attendre("OK");
                Commande("xdotool", "key", "Return");
                Cliquer(Url);
                // Selecting all first makes the typed address replace the one left from the failed
                // attempt.
                Commande("xdotool", "key", "ctrl+a");
                Commande("xdotool", "type", adresse + "ancienne");
                Cliquer(Go);
                Cliquer(Url);
                // The field must show the address reached after the redirect, which the stub takes
                // from the response's ResponseUri.
                Assert.Equal(adresse + "grille", Copier());
            }
        }

        [Fact]
        public void Telecharger_EcritLaSourceEtSonCheminPuisFerme()
        {
            string page = Path.Combine(dossier, "page.html");
            string fichier = Path.Combine(dossier, "grille.txt");
            // The é and € are non-ASCII, so the byte comparison below checks that the download
            // keeps UTF-8.
            File.WriteAllText(page, "<p>é €</p>");
            // The ini's only section header is the page's file: URI, so choosing the first list
            // entry and Go loads the local file.
            Lancer("[" + new Uri(page).AbsoluteUri + "]\n");
            fenetre = Attendre("Form1");
            Cliquer(Liste);
            Commande("xdotool", "key", "Down");
            Cliquer(Go);
            // Annuler la boîte d'enregistrement n'écrit rien et laisse la fenêtre ouverte.
            Cliquer(Telecharger);
            Attendre("Save As");
            Commande("xdotool", "key", "Escape");
            // Waits for the dialog to close before checking that nothing was written.
            while (Commande("xdotool", "search", "--onlyvisible", "--name", "^Save As$") != "")
                Thread.Sleep(100);
            Assert.False(File.Exists(StockeSource));
            Assert.False(programme.HasExited);
            Cliquer(Telecharger);
            Attendre("Save As");
            Commande("xdotool", "type", fichier);
            Commande("xdotool", "key", "Return");
            AttendreLaFin();
            Assert.Equal(Encoding.UTF8.GetBytes("<p>é €</p>"), File.ReadAllBytes(fichier));
            // The result file holds the chosen path followed by a newline.
            Assert.Equal(fichier + "\n", File.ReadAllText(StockeSource));
        }

        [Fact]
        public void Annuler_EcritAnnulationEtFerme()
        {
            Lancer("");
            fenetre = Attendre("Form1");
            Cliquer(Annuler);
            AttendreLaFin();
            // Cancel writes Annulation plus a newline to the result file and closes the window.
            Assert.Equal("Annulation\n", File.ReadAllText(StockeSource));
        }

        [Fact]
        public void FermerLaFenetre_EcritAnnulation()
        {
            Lancer("");
            fenetre = Attendre("Form1");
            // wmctrl asks the window manager to close the window by title, as the user would; the
            // program must then write the same cancel result as the Annuler button.
            Commande("wmctrl", "-c", "Form1");
            AttendreLaFin();
            Assert.Equal("Annulation\n", File.ReadAllText(StockeSource));
        }
    }
}
