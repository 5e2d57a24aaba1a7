/*
 * Chooses the interface language and translates English source text into it. Lang settles on one
 * code per session: it checks an environment variable, then a saved choice file, then the system
 * UI culture, and finally falls back to English. Its setter switches at once and writes the choice
 * to disk for later launches. T looks the English text up in the table for that code and fills in
 * any placeholders, and Date writes a date in that language's long form. The release-history
 * parser calls T and Date while parsing, so titles and dates built earlier keep the language that
 * was active then.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

// The launcher speaks English (the source strings), Español and Português.
// A translation is just {english = translated}; an entry that is missing
// falls back to English, so a partial table still works and a new English
// string never breaks another language.
static class L {
  /// <summary>
  /// Codes and Names are parallel arrays: the name at an index belongs to the code at the same
  /// index. A new language needs an entry at the same position in both, plus a table in Tables
  /// keyed by its code. Every support check here is Array.IndexOf on Codes, which compares exactly,
  /// so values like "ES" or "es-MX" count as unsupported.
  /// </summary>
  public static readonly string[] Codes = new[] { "en", "es", "pt" };
  /// <summary>
  /// Each name is written in its own language, and Name picks one by the index of the current code.
  /// </summary>
  public static readonly string[] Names = new[] { "English", "Español", "Português" };
  /// <summary>
  /// Stays null until Lang is first read. From then on the getter returns it without looking again
  /// at the environment, the file or the culture, so a changed environment value or a hand-edited
  /// file only matters on the next launch. Only the setter replaces it during a session.
  /// </summary>
  static string current;                     // remembered, so a switch takes effect live
  /// <summary>
  /// Resolution order, traced: with the environment variable set to "pt", a saved "es" and a
  /// Spanish system culture, Lang is "pt". With the variable unset or holding anything outside
  /// Codes, the saved "es" wins. With neither, the culture decides. Whatever path is taken, the
  /// value returned is one of Codes.
  /// </summary>
  public static string Lang {
    get {
      if (current != null)
        return current;
      // GetEnvironmentVariable gives null when the variable is unset, and IndexOf finds no null in
      // Codes, so an unset variable falls through without a separate null check. A set variable
      // outranks even a choice saved through the setter.
      string pick = Environment.GetEnvironmentVariable("QUABELOR_LANG");
      if (Array.IndexOf(Codes, pick) >= 0)
        return current = pick;
      // A missing or unreadable file throws and is ignored, which is the usual case before the
      // user has ever picked a language. Trim drops a trailing newline or spaces, so a file
      // holding "es" followed by a line break still counts; any other content falls through to the
      // culture.
      try {
        string saved = File.ReadAllText(Saved).Trim();
        if (Array.IndexOf(Codes, saved) >= 0)
          return current = saved;
      }
      catch { }
      // TwoLetterISOLanguageName drops the region, so a Spanish or Portuguese UI culture from any
      // country maps to "es" or "pt", and every other culture ends at English. Because the result
      // is stored in current, this fallback is not re-evaluated if the system language changes
      // while the program runs.
      string system = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
      return current = Array.IndexOf(Codes, system) >= 0 ? system : "en";
    }
    // Assigning Lang affects every later call to T, Date and Name at once, but this setter does
    // not redraw or re-translate text already built from them.
    set {
      // A null or unsupported value becomes "en" instead of throwing. The field is set before the
      // file is written, so the switch holds for the rest of the session even when saving fails.
      current = Array.IndexOf(Codes, value) >= 0 ? value : "en";
      try {
        // The folder may not exist yet on the first save, so it is created first; CreateDirectory
        // does nothing when it already exists. The file holds only the code, which the getter
        // reads back and trims. Any failure to write is ignored, leaving the previous saved
        // choice, or none, for the next launch.
        Directory.CreateDirectory(Path.GetDirectoryName(Saved));
        File.WriteAllText(Saved, current);
      }
      catch { }
    }
  }
  /// <summary>
  /// Rebuilt on every access from the user's local, not roaming, application data folder, so the
  /// saved choice belongs to this user on this machine.
  /// </summary>
  static string Saved {
    get {
      return Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZallaNex", "language.txt"
      );
    }
  }
  public static string Name {
    // Lang only yields listed codes, so IndexOf normally finds a match. If it ever returned -1,
    // Math.Max would turn it into 0 and show English rather than index the array with a negative
    // number.
    get { return Names[Math.Max(0, Array.IndexOf(Codes, Lang))]; }
  }
  /// <summary>
  /// Spanish and Portuguese write the day number, then "de", the month name and "de" again before
  /// the four-digit year, taking month names from the es-MX and pt-BR cultures. The single quotes
  /// keep "de" literal: an unquoted d is the day-number specifier and would print digits instead.
  /// </summary>
  public static string Date(DateTime t) {
    if (Lang == "es")
      return t.ToString("d 'de' MMMM 'de' yyyy", new CultureInfo("es-MX"));
    if (Lang == "pt")
      return t.ToString("d 'de' MMMM 'de' yyyy", new CultureInfo("pt-BR"));
    // English uses the invariant culture, whose month names are English, and puts the month name
    // first with a comma after the day. The output does not follow the user's regional settings
    // even when the system language is English.
    return t.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture);
  }
  // T(english, args) — translates source text which may contain {0}, {1}.
  public static string T(string english, params object[] args) {
    // The English source is both the key and the default result, so English, a code with no table,
    // and any string absent from a table all produce the English text. That is why a new English
    // string shows untranslated instead of failing.
    string text = english;
    Dictionary<string, string> strings;
    string translated;
    // Matching is exact and case-sensitive, character for character. The English argument must
    // equal the table key including its ellipsis character, escaped quotes and paragraph breaks,
    // or the English text is used. A table entry whose key differs by one character is silently
    // never shown.
    if (Lang != "en" && Tables.TryGetValue(Lang, out strings) && strings.TryGetValue(english, out translated))
      text = translated;
    // string.Format runs only when arguments are passed, so text with no arguments is returned as
    // is, braces included. With arguments it formats with the thread's current culture, not the
    // chosen language, so a pattern like {0:0.00} takes that culture's decimal separator. A
    // translation may use only placeholders that have arguments: referencing {1} with a single
    // argument throws FormatException. Example: T("{0} games", 3) with Lang "es" finds "{0}
    // juegos" and returns "3 juegos".
    return args.Length > 0 ? string.Format(text, args) : text;
  }
  // The Spanish and Portuguese tables.
  static readonly Dictionary<string, Dictionary<string, string>> Tables = new Dictionary<string, Dictionary<string, string>> {
    { "es", new Dictionary<string, string> {
      { "1 game", "1 juego" },
      { "{0} games", "{0} juegos" },
      { "Version {0}", "Versión {0}" },
      { "Earlier updates", "Actualizaciones anteriores" },
      { "Not installed. Click to download.", "No instalado. Haz clic para descargarlo." },
      { "Not installed. Click to add a download link.", "No instalado. Haz clic para agregar un enlace de descarga." },
      { "Update log", "Novedades" },
      { "Rewrites & originals", "Reescrituras y originales" },
      { "Language", "Idioma" },
      { "Click a game to play. Right-click it for more options.", "Haz clic en un juego para jugar. Haz clic derecho para ver más opciones." },
      { "Updating ZallaNex…", "Actualizando ZallaNex…" },
      { "A ZallaNex update is ready. It installs when the launcher closes.", "Hay una actualización de ZallaNex lista. Se instala al cerrar el launcher." },
      { "Reloaded games.txt", "Se volvió a cargar games.txt" },
      { "A game is still downloading. Close ZallaNex and stop it?", "Todavía se está descargando un juego. ¿Cerrar ZallaNex y detener la descarga?" },
      { "No games found in {0}", "No se encontraron juegos en {0}" },
      { "Play", "Jugar" },
      { "Download", "Descargar" },
      { "Save", "Guardar" },
      { "Cancel", "Cancelar" },
      { "Set download link…", "Poner enlace de descarga…" },
      { "Check for updates", "Buscar actualizaciones" },
      { "Set up multiplayer network", "Configurar la red multijugador" },
      { "Reinstall from download link", "Reinstalar desde el enlace de descarga" },
      { "Open install folder", "Abrir la carpeta de instalación" },
      { "{0} isn't installed yet. It goes in {1}", "{0} todavía no está instalado. Se instala en {1}" },
      { "The game's main data file is missing or didn't finish installing, so the game can't start.\n\nThis happens when the drive runs out of space during the install, the download stops early, or an antivirus removes the file.\n\nReinstall the game now? You need about 30 GB free on drive {0}.", "Falta el archivo principal de datos del juego o no se terminó de instalar, así que el juego no puede iniciar.\n\nEsto pasa cuando el disco se queda sin espacio durante la instalación, la descarga se corta antes de tiempo o un antivirus borra el archivo.\n\n¿Reinstalar el juego ahora? Necesitas unos 30 GB libres en el disco {0}." },
      { "Opened {0} in your browser", "Se abrió {0} en tu navegador" },
      { "Launched {0}", "Se inició {0}" },
      { "Download link | {0}", "Enlace de descarga | {0}" },
      { "Paste a direct link to the game's .zip. Google Drive, Dropbox, OneDrive and plain https links work.", "Pega un enlace directo al .zip del juego. Funcionan los enlaces de Google Drive, Dropbox, OneDrive y https normales." },
      { "That doesn't look like a web link: {0}", "Eso no parece un enlace web: {0}" },
      { "Couldn't save the link to games.txt: {0}", "No se pudo guardar el enlace en games.txt: {0}" },
      { "Saved the download link for {0}", "Se guardó el enlace de descarga de {0}" },
      { "Download failed: {0}. Click again to continue where it stopped.", "La descarga falló: {0}. Haz clic otra vez para seguir donde se quedó." },
      { "Connection dropped, resuming in {0} s…", "Se cayó la conexión, se reanuda en {0} s…" },
      { "the link gave a web page, not a .zip. Check the link is shared with \"Anyone with the link\".", "el enlace dio una página web, no un .zip. Revisa que el enlace esté compartido con \"Cualquier persona con el enlace\"." },
      { "the connection closed early", "la conexión se cerró antes de tiempo" },
      { "drive {0} ran out of space while installing. Free up about 30 GB and click the game to try again.", "el disco {0} se quedó sin espacio durante la instalación. Libera unos 30 GB y haz clic en el juego para intentarlo otra vez." },
      { "{0} is in use. Close the game and try again.", "{0} está en uso. Cierra el juego e inténtalo otra vez." },
      { "{0}: not enough space to install. Free up about 30 GB on drive {1} and click it again.", "{0}: no hay espacio suficiente para instalarlo. Libera unos 30 GB en el disco {1} y haz clic otra vez." },
      { "There isn't enough space to install the game. It needs about 30 GB free on drive {0} while it installs, and about 13 GB after.\n\nFree up some space and click the game again. The download picks up where it stopped.", "No hay espacio suficiente para instalar el juego. Necesita unos 30 GB libres en el disco {0} mientras se instala, y unos 13 GB después.\n\nLibera espacio y haz clic en el juego otra vez. La descarga sigue donde se quedó." },
      { "Downloading {0}… The window can stay open in the background.", "Descargando {0}… La ventana puede quedarse abierta en segundo plano." },
      { "installed, but {0} wasn't in the zip where games.txt expects it: {1}", "se instaló, pero {0} no estaba en el zip donde games.txt lo espera: {1}" },
      { "the game's main data file didn't install. If your antivirus blocked a file, allow it and click the game to install again.", "el archivo principal de datos del juego no se instaló. Si tu antivirus bloqueó un archivo, permítelo y haz clic en el juego para instalarlo otra vez." },
      { "{0} is installed. Click it to play.", "{0} está instalado. Haz clic para jugar." },
      { "Checking for updates…", "Buscando actualizaciones…" },
      { "{0} was updated.", "{0} se actualizó." },
      { "Connecting…", "Conectando…" },
      { "Installing…", "Instalando…" },
      { "Updating…", "Actualizando…" },
      { "Downloading… {0:0.00} / {1:0.00} GB", "Descargando… {0:0.00} / {1:0.00} GB" },
      { "Downloading… {0:0.00} GB", "Descargando… {0:0.00} GB" },
      { "Installing… {0}/{1} files", "Instalando… {0}/{1} archivos" },
      { "Multiplayer network: {0}", "Red multijugador: {0}" },
      { "Multiplayer network: no key yet. {0} isn't in the game files.", "Red multijugador: todavía no hay clave. {0} no está en los archivos del juego." },
      { "Multiplayer network: {0} has no tskey- line.", "Red multijugador: {0} no tiene una línea tskey-." },
      { "Multiplayer network is ready: {0}", "La red multijugador está lista: {0}" },
      { "Downloading the multiplayer network, Tailscale…", "Descargando la red multijugador, Tailscale…" },
      { "Setting up the multiplayer network: click Yes on the Windows prompt.", "Configurando la red multijugador: haz clic en Sí en el aviso de Windows." },
      { "Multiplayer network skipped. Right-click the game › Set up multiplayer network to do it later.", "Se omitió la red multijugador. Haz clic derecho en el juego › Configurar la red multijugador para hacerlo después." },
      { "Multiplayer network setup failed: {0}", "Falló la configuración de la red multijugador: {0}" },
      { "Multiplayer network ready: {0}. Friends can join your games.", "Red multijugador lista: {0}. Tus amigos pueden unirse a tus partidas." },
      { "Multiplayer network installed, but it isn't connected yet.", "La red multijugador se instaló, pero todavía no está conectada." },
      { "Multiplayer on iPhone: install Tailscale from the App Store, connect it, then come back.", "Multijugador en iPhone: instala Tailscale desde la App Store, conéctalo y vuelve." },
      { "Multiplayer network: on Linux, use the ZallaNex for Linux, zallanex.sh.", "Red multijugador: en Linux, usa ZallaNex para Linux, zallanex.sh." },
      { "Multiplayer on Mac: install the Tailscale app from the page that just opened, open it once, then right-click the tile › Set up multiplayer network.", "Multijugador en Mac: instala la app de Tailscale desde la página que se acaba de abrir, ábrela una vez y luego haz clic derecho en el juego › Configurar la red multijugador." },
      { "Setting up the multiplayer network… If your Mac asks to allow a VPN configuration, click Allow.", "Configurando la red multijugador… Si tu Mac pide permitir una configuración de VPN, haz clic en Permitir." },
    } },
    { "pt", new Dictionary<string, string> {
      { "1 game", "1 jogo" },
      { "{0} games", "{0} jogos" },
      { "Version {0}", "Versão {0}" },
      { "Earlier updates", "Atualizações anteriores" },
      { "Not installed. Click to download.", "Não instalado. Clique para baixar." },
      { "Not installed. Click to add a download link.", "Não instalado. Clique para adicionar um link de download." },
      { "Update log", "Novidades" },
      { "Rewrites & originals", "Reescritas e originais" },
      { "Language", "Idioma" },
      { "Click a game to play. Right-click it for more options.", "Clique em um jogo para jogar. Clique com o botão direito para mais opções." },
      { "Updating ZallaNex…", "Atualizando o ZallaNex…" },
      { "A ZallaNex update is ready. It installs when the launcher closes.", "Uma atualização do ZallaNex está pronta. Ela é instalada quando o launcher fechar." },
      { "Reloaded games.txt", "games.txt foi recarregado" },
      { "A game is still downloading. Close ZallaNex and stop it?", "Um jogo ainda está baixando. Fechar o ZallaNex e parar o download?" },
      { "No games found in {0}", "Nenhum jogo encontrado em {0}" },
      { "Play", "Jogar" },
      { "Download", "Baixar" },
      { "Save", "Salvar" },
      { "Cancel", "Cancelar" },
      { "Set download link…", "Definir link de download…" },
      { "Check for updates", "Procurar atualizações" },
      { "Set up multiplayer network", "Configurar a rede multijogador" },
      { "Reinstall from download link", "Reinstalar pelo link de download" },
      { "Open install folder", "Abrir a pasta de instalação" },
      { "{0} isn't installed yet. It goes in {1}", "{0} ainda não está instalado. Ele fica em {1}" },
      { "The game's main data file is missing or didn't finish installing, so the game can't start.\n\nThis happens when the drive runs out of space during the install, the download stops early, or an antivirus removes the file.\n\nReinstall the game now? You need about 30 GB free on drive {0}.", "O arquivo principal de dados do jogo está faltando ou não terminou de instalar, então o jogo não consegue abrir.\n\nIsso acontece quando o disco fica sem espaço durante a instalação, o download para antes da hora ou um antivírus apaga o arquivo.\n\nReinstalar o jogo agora? Você precisa de uns 30 GB livres no disco {0}." },
      { "Opened {0} in your browser", "{0} foi aberto no seu navegador" },
      { "Launched {0}", "{0} foi iniciado" },
      { "Download link | {0}", "Link de download | {0}" },
      { "Paste a direct link to the game's .zip. Google Drive, Dropbox, OneDrive and plain https links work.", "Cole um link direto para o .zip do jogo. Links do Google Drive, Dropbox, OneDrive e https comuns funcionam." },
      { "That doesn't look like a web link: {0}", "Isso não parece um link da web: {0}" },
      { "Couldn't save the link to games.txt: {0}", "Não deu para salvar o link no games.txt: {0}" },
      { "Saved the download link for {0}", "O link de download de {0} foi salvo" },
      { "Download failed: {0}. Click again to continue where it stopped.", "O download falhou: {0}. Clique de novo para continuar de onde parou." },
      { "Connection dropped, resuming in {0} s…", "A conexão caiu, continuando em {0} s…" },
      { "the link gave a web page, not a .zip. Check the link is shared with \"Anyone with the link\".", "o link deu uma página da web, não um .zip. Confira se o link está compartilhado com \"Qualquer pessoa com o link\"." },
      { "the connection closed early", "a conexão fechou antes da hora" },
      { "drive {0} ran out of space while installing. Free up about 30 GB and click the game to try again.", "o disco {0} ficou sem espaço durante a instalação. Libere uns 30 GB e clique no jogo para tentar de novo." },
      { "{0} is in use. Close the game and try again.", "{0} está em uso. Feche o jogo e tente de novo." },
      { "{0}: not enough space to install. Free up about 30 GB on drive {1} and click it again.", "{0}: não há espaço suficiente para instalar. Libere uns 30 GB no disco {1} e clique de novo." },
      { "There isn't enough space to install the game. It needs about 30 GB free on drive {0} while it installs, and about 13 GB after.\n\nFree up some space and click the game again. The download picks up where it stopped.", "Não há espaço suficiente para instalar o jogo. Ele precisa de uns 30 GB livres no disco {0} durante a instalação, e uns 13 GB depois.\n\nLibere espaço e clique no jogo de novo. O download continua de onde parou." },
      { "Downloading {0}… The window can stay open in the background.", "Baixando {0}… A janela pode ficar aberta em segundo plano." },
      { "installed, but {0} wasn't in the zip where games.txt expects it: {1}", "instalado, mas {0} não estava no zip onde o games.txt espera: {1}" },
      { "the game's main data file didn't install. If your antivirus blocked a file, allow it and click the game to install again.", "o arquivo principal de dados do jogo não foi instalado. Se o seu antivírus bloqueou um arquivo, permita e clique no jogo para instalar de novo." },
      { "{0} is installed. Click it to play.", "{0} está instalado. Clique para jogar." },
      { "Checking for updates…", "Procurando atualizações…" },
      { "{0} was updated.", "{0} foi atualizado." },
      { "Connecting…", "Conectando…" },
      { "Installing…", "Instalando…" },
      { "Updating…", "Atualizando…" },
      { "Downloading… {0:0.00} / {1:0.00} GB", "Baixando… {0:0.00} / {1:0.00} GB" },
      { "Downloading… {0:0.00} GB", "Baixando… {0:0.00} GB" },
      { "Installing… {0}/{1} files", "Instalando… {0}/{1} arquivos" },
      { "Multiplayer network: {0}", "Rede multijogador: {0}" },
      { "Multiplayer network: no key yet. {0} isn't in the game files.", "Rede multijogador: ainda não tem chave. {0} não está nos arquivos do jogo." },
      { "Multiplayer network: {0} has no tskey- line.", "Rede multijogador: {0} não tem uma linha tskey-." },
      { "Multiplayer network is ready: {0}", "A rede multijogador está pronta: {0}" },
      { "Downloading the multiplayer network, Tailscale…", "Baixando a rede multijogador, Tailscale…" },
      { "Setting up the multiplayer network: click Yes on the Windows prompt.", "Configurando a rede multijogador: clique em Sim no aviso do Windows." },
      { "Multiplayer network skipped. Right-click the game › Set up multiplayer network to do it later.", "A rede multijogador foi pulada. Clique com o botão direito no jogo › Configurar a rede multijogador para fazer depois." },
      { "Multiplayer network setup failed: {0}", "A configuração da rede multijogador falhou: {0}" },
      { "Multiplayer network ready: {0}. Friends can join your games.", "Rede multijogador pronta: {0}. Seus amigos podem entrar nas suas partidas." },
      { "Multiplayer network installed, but it isn't connected yet.", "A rede multijogador foi instalada, mas ainda não está conectada." },
      { "Multiplayer on iPhone: install Tailscale from the App Store, connect it, then come back.", "Multijogador no iPhone: instale o Tailscale pela App Store, conecte e volte aqui." },
      { "Multiplayer network: on Linux, use the ZallaNex for Linux, zallanex.sh.", "Rede multijogador: no Linux, use o ZallaNex para Linux, zallanex.sh." },
      { "Multiplayer on Mac: install the Tailscale app from the page that just opened, open it once, then right-click the tile › Set up multiplayer network.", "Multijogador no Mac: instale o app do Tailscale pela página que acabou de abrir, abra uma vez e depois clique com o botão direito no jogo › Configurar a rede multijogador." },
      { "Setting up the multiplayer network… If your Mac asks to allow a VPN configuration, click Allow.", "Configurando a rede multijogador… Se o seu Mac pedir para permitir uma configuração de VPN, clique em Permitir." },
    } },
  };
}
