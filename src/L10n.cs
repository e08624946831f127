/*
 * Supplies translated interface text through one process-wide language setting and a fixed
 * in-memory table of per-language string maps. Callers pick a language with SetLanguage, which
 * switches only when the name matches a table, and then ask Get for each text by key. Get resolves
 * a key in three tiers: the selected language first, then the english table, then the key itself.
 * As a result, a lookup with a non-null key always returns a string. The table is built once when
 * the class is first touched and is only ever read afterwards; the selected language name is the
 * only mutable state.
 */
using System;
using System.Collections.Generic;
namespace Talteno
{
    /// <summary>
    /// Being static, the selected language is shared by every caller in the process. A SetLanguage
    /// call changes what every later Get returns, but it does not alter strings already handed out.
    /// </summary>
    public static class L10n
    {
        /// <summary>
        /// Holds the outer key of _map that Get reads first. It must always name an existing entry,
        /// because Get indexes _map with it directly. The initial value and the check in
        /// SetLanguage keep that true, so english stays selected until a SetLanguage call succeeds.
        /// </summary>
        private static string _currentLang = "english";

        /// <summary>
        /// Outer keys are lowercase language names with no spaces, which is why SetLanguage lowers
        /// its argument before matching. Inner keys are case-sensitive identifiers grouped by
        /// prefix, such as NAV_, STAT_, TRAY_, PROT_, DESC_, LOG_ and BTN_. Spanish and english
        /// hold the same full key set, while the other four hold only part of it. Every key those
        /// four hold also exists in english, so Get's fallback fills their gaps: german has no
        /// PROT_FIREWALL, so Get returns Firewall, and italian has no TRAY_MSG, so it gets the
        /// english sentence. Multi-line texts use \n\n as a paragraph break inside one value.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> _map = new Dictionary<string, Dictionary<string, string>>
        {
            ["spanish"] = new Dictionary<string, string>
            {
                ["NAV_DASHBOARD"] = "PANEL", ["NAV_PRIVACY"] = "PRIVACIDAD", ["NAV_TOOLS"] = "HERRAMIENTAS", ["NAV_FIREWALL"] = "CORTAFUEGOS",
                ["NAV_OPTIMIZE"] = "OPTIMIZAR", ["NAV_QUARANTINE"] = "CUARENTENA", ["NAV_LICENSE"] = "LICENCIA", ["NAV_HELP"] = "AYUDA",
                ["STAT_PROTECTED"] = "SISTEMA PROTEGIDO", ["STAT_RISK"] = "RIESGO DETECTADO", ["STAT_ACTIVE"] = "CENTINELA ACTIVO", ["STAT_LOG_READY"] = "N-CORE CARGADO.",
                ["STAT_SCANNING"] = "ESCANEANDO...", ["BTN_SCAN"] = "ANÁLISIS RÁPIDO", ["TRAY_OPEN"] = "Abrir Talteno Control", ["TRAY_EXIT"] = "Finalizar Protección (Salir)",
                ["TRAY_REPAIR"] = "Reparar Inicio Automático", ["TRAY_MSG"] = "Protección activa en segundo plano (Modo Centinela).", ["TRAY_BALLOON"] = "Escudo centinela activado.",
                ["PROT_REALTIME"] = "Protección en Tiempo Real", ["PROT_FIREWALL"] = "Cortafuegos", ["PROT_WEBSHIELD"] = "Escudo Web", ["PROT_USBSENTINEL"] = "Centinela USB",
                ["PROT_SELFDEFENSE"] = "Autoprotección", ["PROT_WIFIGUARDIAN"] = "Guardián Wi-Fi", ["PROT_CLOUDSYNC"] = "Sincronización en la Nube",
                ["PROT_GAMERMODE"] = "Modo Juego", ["PROT_VAULT"] = "Bóveda Segura", ["PROT_BEHAVIORAL"] = "Escudo de Comportamiento", ["PROT_HONEYPOT"] = "Honeypot",
                ["PROT_SANDBOX"] = "Sandbox", ["PROT_CONTEXTMENU"] = "Menú Contextual", ["PROT_ECOMODE"] = "Modo Eco", ["PROT_STEALTHMODE"] = "Modo Sigilo",
                ["PROT_DEFENDERISOLATED"] = "Defender Aislado",
                ["DESC_REALTIME"] = "Protege contra malware en tiempo real.", ["DESC_FIREWALL"] = "Controla el tráfico de red entrante y saliente.", ["DESC_WEBSHIELD"] = "Bloquea sitios web maliciosos y phishing.",
                ["DESC_USBSENTINEL"] = "Escanea y protege contra amenazas de dispositivos USB.", ["DESC_SELFDEFENSE"] = "Evita que el malware desactive Talteno.",
                ["DESC_WIFIGUARDIAN"] = "Monitorea la seguridad de tu red Wi-Fi.", ["DESC_CLOUDSYNC"] = "Sincroniza configuraciones y datos con la nube.",
                ["DESC_GAMERMODE"] = "Optimiza el rendimiento para juegos, silenciando notificaciones.", ["DESC_VAULT"] = "Almacena archivos sensibles de forma segura.",
                ["DESC_BEHAVIORAL"] = "Detecta amenazas basándose en el comportamiento de los programas.", ["DESC_HONEYPOT"] = "Atrae y detecta ataques de ransomware.",
                ["DESC_SANDBOX"] = "Ejecuta aplicaciones sospechosas en un entorno aislado.", ["DESC_CONTEXTMENU"] = "Integra opciones de escaneo en el menú contextual de Windows.",
                ["DESC_ECOMODE"] = "Reduce el consumo de recursos cuando el sistema está inactivo.", ["DESC_STEALTHMODE"] = "Oculta la presencia de Talteno en la red.",
                ["DESC_DEFENDERISOLATED"] = "Aísla Windows Defender para evitar conflictos.",
                ["CONFIRM_DISABLE_RT_TITLE"] = "Advertencia Crítica de Seguridad 🛡\uFE0F",
                ["CONFIRM_DISABLE_RT_BODY"] = "Si desactivas la Protección en Tiempo Real, tu equipo quedará vulnerable ante malware y ransomware.\n\n¿Estás seguro de que quieres proceder?",
                ["DASH_STATUS_TITLE"] = "Estado de Protección", ["DASH_LAST_SCAN"] = "Último Análisis", ["DASH_THREATS_BLOCKED"] = "Amenazas Bloqueadas", ["DASH_TRAFFIC_MONITOR"] = "Monitor de Tráfico",
                ["LOG_MEM"] = "N-CORE: Monitor de memoria activo y optimizando.", ["LOG_FW"] = "FIREWALL: Verificando integridad de reglas perimetrales...",
                ["LOG_WEB"] = "WEB SHIELD: Filtros de rastreo actualizados.", ["LOG_STEALTH"] = "STEALTH: Limpiando trazas de telemetría en segundo plano.", ["LOG_HEUR"] = "SYSTEM: Análisis heurístico de procesos completado (Clean).",
                ["REMOTE_SUPPORT_TITLE"] = "Asistencia Remota Profesional", ["REMOTE_SUPPORT_DESC"] = "Soporte técnico experto para tu PC. Resolución de virus y problemas de rendimiento.",
                ["BTN_LEARN_MORE"] = "SABER MÁS", ["BTN_BUY_GOLD"] = "COMPRAR ANTIVIRUS", ["URL_BUY_GOLD"] = "https://buy.stripe.com/YOUR_PAYMENT_LINK_ID",
                ["DESC_LICENSE_KEY"] = "Introduce tu clave para activar la suscripción Gold o adquiere una nueva ahora.", ["BTN_ACTIVATE"] = "ACTIVAR LICENCIA", ["BTN_ACTIVATING"] = "ACTIVANDO...",
                ["MSG_SUCCESS_PRO"] = "Suscripción Talteno Gold activada correctamente.", ["MSG_ERROR_LICENSE"] = "No se pudo validar la licencia. Comprueba tu conexión o la clave.", ["MSG_OFFLINE_PRO"] = "Licencia reconocida (Local). Protección activa.",
                ["BTN_FEEDBACK"] = "📧 Enviar Feedback"
            },
            ["english"] = new Dictionary<string, string>
            {
                ["NAV_DASHBOARD"] = "DASHBOARD", ["NAV_PRIVACY"] = "PRIVACY", ["NAV_TOOLS"] = "TOOLS", ["NAV_FIREWALL"] = "FIREWALL",
                ["NAV_OPTIMIZE"] = "OPTIMIZE", ["NAV_QUARANTINE"] = "QUARANTINE", ["NAV_LICENSE"] = "LICENSE", ["NAV_HELP"] = "HELP",
                ["STAT_PROTECTED"] = "SYSTEM PROTECTED", ["STAT_RISK"] = "THREAT DETECTED", ["STAT_ACTIVE"] = "SENTINEL ACTIVE", ["STAT_LOG_READY"] = "N-CORE LOADED.",
                ["STAT_SCANNING"] = "SCANNING...", ["BTN_SCAN"] = "QUICK SCAN", ["TRAY_OPEN"] = "Open Talteno Control", ["TRAY_EXIT"] = "End Protection (Exit)",
                ["TRAY_REPAIR"] = "Repair Auto-Start", ["TRAY_MSG"] = "Protection active in background (Sentinel Mode).", ["TRAY_BALLOON"] = "Sentinel shield activated.",
                ["PROT_REALTIME"] = "Real-Time Protection", ["PROT_FIREWALL"] = "Firewall", ["PROT_WEBSHIELD"] = "Web Shield", ["PROT_USBSENTINEL"] = "USB Sentinel",
                ["PROT_SELFDEFENSE"] = "Self-Defense", ["PROT_WIFIGUARDIAN"] = "Wi-Fi Guardian", ["PROT_CLOUDSYNC"] = "Cloud Sync",
                ["PROT_GAMERMODE"] = "Gamer Mode", ["PROT_VAULT"] = "Secure Vault", ["PROT_BEHAVIORAL"] = "Behavioral Shield", ["PROT_HONEYPOT"] = "Honeypot",
                ["PROT_SANDBOX"] = "Sandbox", ["PROT_CONTEXTMENU"] = "Context Menu", ["PROT_ECOMODE"] = "Eco Mode", ["PROT_STEALTHMODE"] = "Stealth Mode",
                ["PROT_DEFENDERISOLATED"] = "Defender Isolated",
                ["DESC_REALTIME"] = "Protects against malware in real-time.", ["DESC_FIREWALL"] = "Controls incoming and outgoing network traffic.", ["DESC_WEBSHIELD"] = "Blocks malicious websites and phishing attempts.",
                ["DESC_USBSENTINEL"] = "Scans and protects against threats from USB devices.", ["DESC_SELFDEFENSE"] = "Prevents malware from disabling Talteno.",
                ["DESC_WIFIGUARDIAN"] = "Monitors the security of your Wi-Fi network.", ["DESC_CLOUDSYNC"] = "Synchronizes settings and data with the cloud.",
                ["DESC_GAMERMODE"] = "Optimizes performance for gaming, silencing notifications.", ["DESC_VAULT"] = "Securely stores sensitive files.",
                ["DESC_BEHAVIORAL"] = "Detects threats based on program behavior.", ["DESC_HONEYPOT"] = "Attracts and detects ransomware attacks.",
                ["DESC_SANDBOX"] = "Runs suspicious applications in an isolated environment.", ["DESC_CONTEXTMENU"] = "Integrates scan options into the Windows context menu.",
                ["DESC_ECOMODE"] = "Reduces resource consumption when the system is idle.", ["DESC_STEALTHMODE"] = "Hides Talteno's presence on the network.",
                ["DESC_DEFENDERISOLATED"] = "Isolates Windows Defender to prevent conflicts.",
                ["CONFIRM_DISABLE_RT_TITLE"] = "Critical Security Warning 🛡\uFE0F",
                ["CONFIRM_DISABLE_RT_BODY"] = "If you disable Real-Time Protection, your computer will be vulnerable to malware and ransomware.\n\nAre you sure you want to proceed and leave your PC unprotected?",
                ["DASH_STATUS_TITLE"] = "Protection Status", ["DASH_LAST_SCAN"] = "Last Scan", ["DASH_THREATS_BLOCKED"] = "Threats Blocked", ["DASH_TRAFFIC_MONITOR"] = "Traffic Monitor",
                ["LOG_MEM"] = "N-CORE: Memory monitor active and optimizing.", ["LOG_FW"] = "FIREWALL: Verifying perimeter rule integrity...",
                ["LOG_WEB"] = "WEB SHIELD: Tracking filters updated.", ["LOG_STEALTH"] = "STEALTH: Cleaning telemetry traces in background.", ["LOG_HEUR"] = "SYSTEM: Heuristic process analysis completed (Clean).",
                ["REMOTE_SUPPORT_TITLE"] = "Professional Remote Assistance", ["REMOTE_SUPPORT_DESC"] = "Expert technical support for your PC. Virus removal and performance optimization.",
                ["BTN_LEARN_MORE"] = "LEARN MORE", ["BTN_BUY_GOLD"] = "BUY ANTIVIRUS", ["URL_BUY_GOLD"] = "https://buy.stripe.com/YOUR_PAYMENT_LINK_ID",
                ["DESC_LICENSE_KEY"] = "Enter your key to activate Gold subscription or purchase a new one now.", ["BTN_ACTIVATE"] = "ACTIVATE LICENSE", ["BTN_ACTIVATING"] = "ACTIVATING...",
                ["MSG_SUCCESS_PRO"] = "Talteno Gold subscription activated successfully.", ["MSG_ERROR_LICENSE"] = "Could not validate license. Check your connection or the key.", ["MSG_OFFLINE_PRO"] = "License recognized (Local). Protection active.",
                ["BTN_FEEDBACK"] = "📧 Send Feedback"
            },
            ["brazilianportuguese"] = new Dictionary<string, string>
            {
                ["NAV_DASHBOARD"] = "PAINEL", ["NAV_PRIVACY"] = "PRIVACIDADE", ["NAV_TOOLS"] = "FERRAMENTAS", ["NAV_FIREWALL"] = "FIREWALL",
                ["NAV_OPTIMIZE"] = "OTIMIZAR", ["NAV_QUARANTINE"] = "QUARENTENA", ["NAV_LICENSE"] = "LICENÇA", ["NAV_HELP"] = "AJUDA",
                ["STAT_PROTECTED"] = "SISTEMA PROTEGIDO", ["STAT_RISK"] = "RISCO DETECTADO", ["STAT_ACTIVE"] = "SENTINELA ATIVO", ["STAT_LOG_READY"] = "N-CORE CARREGADO.",
                ["STAT_SCANNING"] = "ESCANEANDO...", ["BTN_SCAN"] = "ANÁLISE RÁPIDA", ["TRAY_OPEN"] = "Abrir Talteno Control", ["TRAY_EXIT"] = "Finalizar Proteção (Sair)",
                ["TRAY_REPAIR"] = "Reparar Início Automático", ["TRAY_MSG"] = "Proteção ativa em segundo plano (Modo Sentinela).", ["TRAY_BALLOON"] = "Escudo sentinela ativado.",
                ["BTN_BUY_GOLD"] = "COMPRAR ANTIVÍRUS", ["URL_BUY_GOLD"] = "https://buy.stripe.com/YOUR_PAYMENT_LINK_ID"
            },
            ["french"] = new Dictionary<string, string>
            {
                ["NAV_DASHBOARD"] = "TABLEAU", ["NAV_PRIVACY"] = "CONFIDENTIALITÉ", ["NAV_TOOLS"] = "OUTILS", ["NAV_FIREWALL"] = "PARE-FEU",
                ["NAV_OPTIMIZE"] = "OPTIMISER", ["NAV_QUARANTINE"] = "QUARANTAINE", ["NAV_LICENSE"] = "LICENCE", ["NAV_HELP"] = "AIDE",
                ["STAT_PROTECTED"] = "SYSTÈME PROTÉGÉ", ["STAT_RISK"] = "RISQUE DÉTECTÉ", ["STAT_ACTIVE"] = "SENTINELLE ACTIVE", ["STAT_LOG_READY"] = "N-CORE CHARGÉ.",
                ["STAT_SCANNING"] = "ANALYSE...", ["BTN_SCAN"] = "ANALYSE RAPIDE", ["TRAY_OPEN"] = "Ouvrir Talteno Control", ["TRAY_EXIT"] = "Quitter la protection",
                ["TRAY_REPAIR"] = "Réparer le démarrage", ["TRAY_MSG"] = "Protection active en arrière-plan.", ["TRAY_BALLOON"] = "Bouclier sentinelle activé.",
                ["BTN_BUY_GOLD"] = "ACHETER ANTIVIRUS", ["URL_BUY_GOLD"] = "https://buy.stripe.com/YOUR_PAYMENT_LINK_ID"
            },
            ["german"] = new Dictionary<string, string>
            {
                ["NAV_DASHBOARD"] = "ÜBERSICHT", ["NAV_PRIVACY"] = "DATENSCHUTZ", ["NAV_TOOLS"] = "WERKZEUGE", ["NAV_FIREWALL"] = "FIREWALL",
                ["NAV_OPTIMIZE"] = "OPTIMIEREN", ["NAV_QUARANTINE"] = "QUARANTÄNE", ["NAV_LICENSE"] = "LIZENZ", ["NAV_HELP"] = "HILFE",
                ["STAT_PROTECTED"] = "SYSTEM GESCHÜTZT", ["STAT_RISK"] = "GEFAHR ERKANNT", ["STAT_ACTIVE"] = "WÄCHTER AKTIV", ["STAT_LOG_READY"] = "N-CORE GELADEN.",
                ["STAT_SCANNING"] = "SCANNT...", ["BTN_SCAN"] = "SCHNELLSCAN", ["TRAY_OPEN"] = "Talteno Control öffnen", ["TRAY_EXIT"] = "Schutz beenden (Beenden)",
                ["TRAY_REPAIR"] = "Autostart reparieren", ["TRAY_MSG"] = "Schutz im Hintergrund aktiv.", ["TRAY_BALLOON"] = "Schutzschild aktiviert.",
                ["BTN_BUY_GOLD"] = "ANTIVIRUS KAUFEN", ["URL_BUY_GOLD"] = "https://buy.stripe.com/YOUR_PAYMENT_LINK_ID"
            },
            ["italian"] = new Dictionary<string, string>
            {
                ["NAV_DASHBOARD"] = "PANNELLO", ["NAV_PRIVACY"] = "PRIVACY", ["NAV_TOOLS"] = "STRUMENTI", ["NAV_FIREWALL"] = "FIREWALL",
                ["NAV_OPTIMIZE"] = "OTTIMIZZA", ["NAV_QUARANTINE"] = "QUARANTENA", ["NAV_LICENSE"] = "LICENZA", ["NAV_HELP"] = "AIUTO",
                ["STAT_PROTECTED"] = "SISTEMA PROTETTO", ["STAT_RISK"] = "RISCHIO RILEVATO", ["STAT_ACTIVE"] = "SENTINELLA ATTIVA", ["STAT_LOG_READY"] = "N-CORE CARICATO.",
                ["STAT_SCANNING"] = "SCANSIONE...", ["BTN_SCAN"] = "ANALISI RAPIDA", ["TRAY_OPEN"] = "Apri Talteno Control", ["TRAY_EXIT"] = "Chiudi protezione (Esci)",
                ["TRAY_REPAIR"] = "Ripara avvio automatico", ["TRAY_BALLOON"] = "Scudo sentinella attivato.", ["BTN_BUY_GOLD"] = "ACQUISTA ANTIVIRUS", ["URL_BUY_GOLD"] = "https://buy.stripe.com/YOUR_PAYMENT_LINK_ID",
                ["CONFIRM_DISABLE_RT_TITLE"] = "Avviso Critico di Sicurezza 🛡\uFE0F",
                ["CONFIRM_DISABLE_RT_BODY"] = "Se disabiliti la Protezione in Tempo Reale, il tuo computer sarà vulnerabile.\n\nSei sicuro di voler procedere?"
            }
        };
        /// <summary>
        /// Switches language only when the lowercased name is an outer key of _map. An unknown name
        /// is ignored without any error or return value, and the previous language stays selected.
        /// Matching is case-insensitive for the caller, so German, GERMAN and german all select the
        /// german table. A null argument throws NullReferenceException from ToLower before any
        /// state changes.
        /// </summary>
        public static void SetLanguage(string lang)
        {
            // The same lowercased form is both tested and stored. If the stored value ever
            // differed from the checked one, Get would index an entry that does not exist.
            if (_map.ContainsKey(lang.ToLower()))
                _currentLang = lang.ToLower();
        }
        /// <summary>
        /// Returns the text for key through three tiers. Example with french selected: BTN_SCAN
        /// exists in french and yields ANALYSE RAPIDE. DESC_VAULT is absent from french but present
        /// in english, so it yields Securely stores sensitive files. NO_SUCH_KEY is in neither
        /// table, so the key string itself comes back, and a missing text surfaces as its
        /// identifier. Keys use the dictionary's default ordinal, case-sensitive comparison, so
        /// nav_dashboard falls through every tier and is returned unchanged. A null key throws
        /// ArgumentNullException from ContainsKey.
        /// </summary>
        public static string Get(string key)
        {
            // This tier cannot throw KeyNotFoundException only because _currentLang is always an
            // outer key. Each tier checks with ContainsKey and then reads with the indexer, so a
            // found key is looked up twice. When english is the selected language, a miss here
            // checks english a second time and then returns the key.
            if (_map[_currentLang].ContainsKey(key))
                return _map[_currentLang][key];
            else
                return _map["english"].ContainsKey(key) ? _map["english"][key] : key;
        }
    }
}
