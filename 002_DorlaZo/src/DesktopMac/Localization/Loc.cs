/*
 * Serves localized UI strings from an in-memory table of five languages through one shared
 * instance, and remembers the chosen language in a text file under the user's home folder. The
 * instance reads that file once when it is created. After that, every language change goes through
 * the Language setter. The setter normalizes the code, writes the file, and raises change
 * notifications for the indexer, Language and SelectedLanguage, so bound text and a language
 * picker refresh together. Lookups try the active language first, then English, then return the
 * key itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DorlaZo.DesktopMac.Localization
{
    /// <summary>UI strings per language, falling back to English.</summary>
    public sealed class Loc : INotifyPropertyChanged
    {
        /// <summary>
        /// Active language code. Both the constructor and the Language setter store only keys of
        /// _translations, so this is never null or an unknown code.
        /// </summary>
        private string _language;
        /// <summary>
        /// Raised only from the Language setter, and only when the code actually changes; the
        /// constructor raises nothing.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Choices for a language picker. Their codes must match the keys of _translations, or
        /// selecting one silently lands on English. The first entry is what SelectedLanguage
        /// returns when nothing matches, so reordering the list changes that fallback.
        /// </summary>
        public IReadOnlyList<LanguageOption> Languages { get; } = new[]
        {
            new LanguageOption("en","English"), new LanguageOption("es","Español"),
            new LanguageOption("ru","Русский"), new LanguageOption("zh","中文"),
            new LanguageOption("ar","العربية"),
        };

        // Persist the language for the next launch in a small file so the
        // preference survives a relaunch.
        private static readonly string LangFilePath = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
            ".dorlazo", "lang.txt");

        /// <summary>
        /// Private so that Instance is the only object. It restores the saved language without
        /// calling the setter, so startup neither rewrites the file nor fires events.
        /// </summary>
        private Loc() => _language = LoadPersistedLanguage();

        /// <summary>
        /// After startup, this setter is the only way the language changes; the SelectedLanguage
        /// setter also routes through here.
        /// </summary>
        public string Language
        {
            get => _language;
            set
            {
                // Null, empty or whitespace input means English, so setting "  " yields "en".
                string v = string.IsNullOrWhiteSpace(value) ? "en" : value;
                // Codes are matched case-sensitively against the table, so both "fr" and "EN"
                // become "en" rather than being stored as given.
                if (!_translations.ContainsKey(v)) v = "en";
                // Setting the current value does nothing: there is no file write and no
                // notification, so repeated assignments from bindings do no work.
                if (_language == v) return;
                _language = v;
                // The file is written before any notification goes out. Persist swallows its own
                // failures, so if the write fails, the switch and the notifications below still
                // happen.
                Persist(v);
                // "Item[]" is the indexer's change name, which is how text bound through the
                // indexer refreshes.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
                // Language and SelectedLanguage are announced separately, so that controls bound
                // to either one learn of a change made through the other.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
                // SelectedLanguage has no backing field and is computed from _language, so it must
                // be announced here or a picker bound to it would show the old choice.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedLanguage)));
            }
        }

        public LanguageOption SelectedLanguage
        {
            get
            {
                // Linear scan over the options. Because _language is always a table key and both
                // lists use the same codes, a match is normally found.
                foreach (LanguageOption lang in Languages)
                {
                    // The string comparison is ordinal and case-sensitive, the same way the setter
                    // validates codes.
                    if (lang.Code == _language) return lang;
                }
                // Reached only if Languages and _translations disagree on a code; it returns the
                // first option.
                return Languages[0];
            }
            // A null selection, such as a cleared picker, is ignored. Any other value goes through
            // Language, which handles validation, persistence and events.
            set { if (value != null) Language = value.Code; }
        }

        /// <summary>Look up a key in the active language (falls back to English).</summary>
        public string this[string key]
        {
            // Lookup order is active language, then English, then the key itself, so a non-null
            // key never yields null.
            get
            {
                // A null key returns an empty string instead of letting the dictionary lookup
                // throw.
                if (key == null) return "";
                // First the active language's table: key "order.buy" under "es" gives "Comprar".
                if (_translations.TryGetValue(_language, out var dict) && dict.TryGetValue(key, out var v))
                {
                    return v;
                }
                // Next English, for keys missing from the active table. When the active language
                // is English, this simply repeats the same lookup.
                if (_translations.TryGetValue("en", out var fallback) && fallback.TryGetValue(key, out var fallbackValue))
                {
                    return fallbackValue;
                }
                // A key unknown everywhere is returned unchanged, so "foo.bar" shows literally as
                // "foo.bar" in the UI.
                return key;
            }
        }

        private static string LoadPersistedLanguage()
        {
            // Any I/O failure, such as a missing permission or an unreadable file, is swallowed
            // and treated like a missing file.
            try
            {
                // With no file, as on a first launch, the result is English.
                if (System.IO.File.Exists(LangFilePath))
                {
                    // Trimming allows a trailing newline or spaces in a hand-edited file, so
                    // "ru\n" is read as "ru".
                    string v = System.IO.File.ReadAllText(LangFilePath).Trim();
                    // Only an exact, case-sensitive table key is accepted, so "Russian", "RU" or
                    // an empty file all fall through to English.
                    if (!string.IsNullOrEmpty(v) && _translations.ContainsKey(v)) return v;
                }
            }
            catch { }
            // Default whenever there is no file, the content is unknown, or reading failed.
            return "en";
        }

        /// <summary>
        /// Best effort: the whole body is guarded. If a write fails, the language is still changed
        /// in memory but the file keeps the old value, and the next launch starts from that old
        /// value.
        /// </summary>
        private static void Persist(string code)
        {
            try
            {
                string dir = System.IO.Path.GetDirectoryName(LangFilePath);
                // GetDirectoryName yields the ".dorlazo" folder. CreateDirectory does nothing if
                // the folder already exists, so it can run on every change.
                if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
                // Overwrites the whole file with the bare code, so the file always holds a single
                // value.
                System.IO.File.WriteAllText(LangFilePath, code);
            }
            catch { }
        }

        /// <summary>
        /// The outer key is the language code and the inner key is the UI string key. This table is
        /// initialized before Instance, whose constructor reads it. Both levels use the default
        /// case-sensitive comparer, so keys must match spelling and case exactly. A key absent from
        /// one language falls through to English in the indexer.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> _translations =
            new()
            {
                ["en"] = new Dictionary<string, string>
                {
                    // Login
                    ["login.brand"] = "Platform",
                    ["login.broker"] = "Broker",
                    ["login.server"] = "Server",
                    ["login.signInStep"] = "Sign in",
                    ["login.searchBrokers"] = "Search brokers by name or country…",
                    ["login.search"] = "Search",
                    ["login.chooseServer"] = "Choose a server",
                    ["auth.login"] = "Login",
                    ["auth.account"] = "Account",
                    ["auth.password"] = "Password",
                    ["auth.signIn"] = "Sign in",
                    ["auth.signingIn"] = "Signing in…",
                    ["common.back"] = "Back",
                    ["common.language"] = "Language",
                    // Toolbar / navigator
                    ["toolbar.newOrder"] = "New Order",
                    ["nav.experts"] = "Expert Advisors",
                    ["toolbar.analytics"] = "Analytics",
                    ["toolbar.backtest"] = "Backtest",
                    ["app.logout"] = "Logout",
                    ["terminal.balance"] = "Balance",
                    ["terminal.equity"] = "Equity",
                    ["terminal.margin"] = "Margin",
                    ["terminal.freeMargin"] = "Free Margin",
                    ["terminal.orders"] = "Orders",
                    ["terminal.totalPnl"] = "Total P&L",
                    ["app.connected"] = "Connected",
                    ["app.disconnected"] = "Disconnected",
                    ["nav.navigator"] = "Navigator",
                    ["nav.accounts"] = "Accounts",
                    ["nav.indicators"] = "Indicators",
                    ["nav.trend"] = "Trend",
                    ["nav.oscillators"] = "Oscillators",
                    ["nav.scripts"] = "Scripts",
                    ["nav.attached"] = "ATTACHED",
                    ["marketWatch.title"] = "Market Watch",
                    ["marketWatch.search"] = "Search symbol…",
                    ["marketWatch.symbol"] = "Symbol",
                    ["marketWatch.bid"] = "Bid",
                    ["marketWatch.ask"] = "Ask",
                    ["marketWatch.spread"] = "Spread",
                    ["marketWatch.chartWindow"] = "Chart Window",
                    ["marketWatch.hideSymbol"] = "Hide Symbol",
                    ["terminal.tabTrade"] = "Trade",
                    ["terminal.tabHistory"] = "Account History",
                    ["nav.news"] = "News",
                    ["terminal.noPositions"] = "No open positions",
                    ["order.buy"] = "Buy",
                    ["order.sell"] = "Sell",
                    ["order.modify"] = "Modify",
                    ["order.close"] = "Close",
                    ["chart.add"] = "+ Chart",
                },
                ["es"] = new Dictionary<string, string>
                {
                    // Login
                    ["login.brand"] = "Platform",
                    ["login.broker"] = "Bróker",
                    ["login.server"] = "Servidor",
                    ["login.signInStep"] = "Iniciar sesión",
                    ["login.searchBrokers"] = "Buscar brókers por nombre o país…",
                    ["login.search"] = "Buscar",
                    ["login.chooseServer"] = "Elige un servidor",
                    ["auth.login"] = "Usuario",
                    ["auth.account"] = "Usuario",
                    ["auth.password"] = "Contraseña",
                    ["auth.signIn"] = "Iniciar sesión",
                    ["auth.signingIn"] = "Iniciando sesión…",
                    ["common.back"] = "Atrás",
                    ["common.language"] = "Idioma",
                    // Toolbar / navigator
                    ["toolbar.newOrder"] = "Nueva Orden",
                    ["nav.experts"] = "Asesores Expertos",
                    ["toolbar.analytics"] = "Analítica",
                    ["toolbar.backtest"] = "Backtest",
                    ["app.logout"] = "Cerrar sesión",
                    ["terminal.balance"] = "Balance",
                    ["terminal.equity"] = "Patrimonio",
                    ["terminal.margin"] = "Margen",
                    ["terminal.freeMargin"] = "Margen libre",
                    ["terminal.orders"] = "Órdenes",
                    ["terminal.totalPnl"] = "P&G total",
                    ["app.connected"] = "Conectado",
                    ["app.disconnected"] = "Desconectado",
                    ["nav.navigator"] = "Navegador",
                    ["nav.accounts"] = "Cuentas",
                    ["nav.indicators"] = "Indicadores",
                    ["nav.trend"] = "Tendencia",
                    ["nav.oscillators"] = "Osciladores",
                    ["nav.scripts"] = "Scripts",
                    ["nav.attached"] = "ADJUNTOS",
                    ["marketWatch.title"] = "Observación del mercado",
                    ["marketWatch.search"] = "Buscar símbolo…",
                    ["marketWatch.symbol"] = "Símbolo",
                    ["marketWatch.bid"] = "Bid",
                    ["marketWatch.ask"] = "Ask",
                    ["marketWatch.spread"] = "Spread",
                    ["marketWatch.chartWindow"] = "Ventana de gráfico",
                    ["marketWatch.hideSymbol"] = "Ocultar símbolo",
                    ["terminal.tabTrade"] = "Operaciones",
                    ["terminal.tabHistory"] = "Historial de cuenta",
                    ["nav.news"] = "Noticias",
                    ["terminal.noPositions"] = "Sin posiciones abiertas",
                    ["order.buy"] = "Comprar",
                    ["order.sell"] = "Vender",
                    ["order.modify"] = "Modificar",
                    ["order.close"] = "Cerrar",
                    ["chart.add"] = "+ Gráfico",
                },
                ["ru"] = new Dictionary<string, string>
                {
                    // Login
                    ["login.brand"] = "Platform",
                    ["login.broker"] = "Брокер",
                    ["login.server"] = "Сервер",
                    ["login.signInStep"] = "Войти",
                    ["login.searchBrokers"] = "Поиск брокеров по названию или стране…",
                    ["login.search"] = "Поиск",
                    ["login.chooseServer"] = "Выберите сервер",
                    ["auth.login"] = "Логин",
                    ["auth.account"] = "Логин",
                    ["auth.password"] = "Пароль",
                    ["auth.signIn"] = "Войти",
                    ["auth.signingIn"] = "Вход…",
                    ["common.back"] = "Назад",
                    ["common.language"] = "Язык",
                    // Toolbar / navigator
                    ["toolbar.newOrder"] = "Новый ордер",
                    ["nav.experts"] = "Советники",
                    ["toolbar.analytics"] = "Аналитика",
                    ["toolbar.backtest"] = "Тестирование",
                    ["app.logout"] = "Выйти",
                    ["terminal.balance"] = "Баланс",
                    ["terminal.equity"] = "Средства",
                    ["terminal.margin"] = "Маржа",
                    ["terminal.freeMargin"] = "Своб. маржа",
                    ["terminal.orders"] = "Ордера",
                    ["terminal.totalPnl"] = "Общий P&L",
                    ["app.connected"] = "Подключено",
                    ["app.disconnected"] = "Отключено",
                    ["nav.navigator"] = "Навигатор",
                    ["nav.accounts"] = "Счета",
                    ["nav.indicators"] = "Индикаторы",
                    ["nav.trend"] = "Трендовые",
                    ["nav.oscillators"] = "Осцилляторы",
                    ["nav.scripts"] = "Скрипты",
                    ["nav.attached"] = "ПОДКЛЮЧЁННЫЕ",
                    ["marketWatch.title"] = "Обзор рынка",
                    ["marketWatch.search"] = "Поиск символа…",
                    ["marketWatch.symbol"] = "Символ",
                    ["marketWatch.bid"] = "Bid",
                    ["marketWatch.ask"] = "Ask",
                    ["marketWatch.spread"] = "Спред",
                    ["marketWatch.chartWindow"] = "Окно графика",
                    ["marketWatch.hideSymbol"] = "Скрыть символ",
                    ["terminal.tabTrade"] = "Торговля",
                    ["terminal.tabHistory"] = "История счёта",
                    ["nav.news"] = "Новости",
                    ["terminal.noPositions"] = "Нет открытых позиций",
                    ["order.buy"] = "Покупка",
                    ["order.sell"] = "Продажа",
                    ["order.modify"] = "Изменить",
                    ["order.close"] = "Закрыть",
                    ["chart.add"] = "+ График",
                },
                ["zh"] = new Dictionary<string, string>
                {
                    // Login
                    ["login.brand"] = "Platform",
                    ["login.broker"] = "经纪商",
                    ["login.server"] = "服务器",
                    ["login.signInStep"] = "登录",
                    ["login.searchBrokers"] = "按名称或国家搜索经纪商…",
                    ["login.search"] = "搜索",
                    ["login.chooseServer"] = "选择服务器",
                    ["auth.login"] = "账户",
                    ["auth.account"] = "账户",
                    ["auth.password"] = "密码",
                    ["auth.signIn"] = "登录",
                    ["auth.signingIn"] = "登录中…",
                    ["common.back"] = "返回",
                    ["common.language"] = "语言",
                    // Toolbar / navigator
                    ["toolbar.newOrder"] = "新订单",
                    ["nav.experts"] = "智能交易系统",
                    ["toolbar.analytics"] = "分析",
                    ["toolbar.backtest"] = "回测",
                    ["app.logout"] = "退出登录",
                    ["terminal.balance"] = "余额",
                    ["terminal.equity"] = "净值",
                    ["terminal.margin"] = "保证金",
                    ["terminal.freeMargin"] = "可用保证金",
                    ["terminal.orders"] = "挂单",
                    ["terminal.totalPnl"] = "总盈亏",
                    ["app.connected"] = "已连接",
                    ["app.disconnected"] = "已断开",
                    ["nav.navigator"] = "导航栏",
                    ["nav.accounts"] = "账户",
                    ["nav.indicators"] = "指标",
                    ["nav.trend"] = "趋势",
                    ["nav.oscillators"] = "振荡器",
                    ["nav.scripts"] = "脚本",
                    ["nav.attached"] = "已加载",
                    ["marketWatch.title"] = "市场行情",
                    ["marketWatch.search"] = "搜索品种…",
                    ["marketWatch.symbol"] = "品种",
                    ["marketWatch.bid"] = "买价",
                    ["marketWatch.ask"] = "卖价",
                    ["marketWatch.spread"] = "点差",
                    ["marketWatch.chartWindow"] = "图表窗口",
                    ["marketWatch.hideSymbol"] = "隐藏品种",
                    ["terminal.tabTrade"] = "交易",
                    ["terminal.tabHistory"] = "账户历史",
                    ["nav.news"] = "新闻",
                    ["terminal.noPositions"] = "无持仓",
                    ["order.buy"] = "买入",
                    ["order.sell"] = "卖出",
                    ["order.modify"] = "修改",
                    ["order.close"] = "平仓",
                    ["chart.add"] = "+ 图表",
                },
                ["ar"] = new Dictionary<string, string>
                {
                    // Login
                    ["login.brand"] = "Platform",
                    ["login.broker"] = "الوسيط",
                    ["login.server"] = "الخادم",
                    ["login.signInStep"] = "تسجيل الدخول",
                    ["login.searchBrokers"] = "ابحث عن الوسطاء بالاسم أو الدولة…",
                    ["login.search"] = "بحث",
                    ["login.chooseServer"] = "اختر خادمًا",
                    ["auth.login"] = "الحساب",
                    ["auth.account"] = "الحساب",
                    ["auth.password"] = "كلمة المرور",
                    ["auth.signIn"] = "تسجيل الدخول",
                    ["auth.signingIn"] = "جارٍ الدخول…",
                    ["common.back"] = "رجوع",
                    ["common.language"] = "اللغة",
                    // Toolbar / navigator
                    ["toolbar.newOrder"] = "أمر جديد",
                    ["nav.experts"] = "المستشارون الخبراء",
                    ["toolbar.analytics"] = "التحليلات",
                    ["toolbar.backtest"] = "الاختبار الخلفي",
                    ["app.logout"] = "تسجيل الخروج",
                    ["terminal.balance"] = "الرصيد",
                    ["terminal.equity"] = "حقوق الملكية",
                    ["terminal.margin"] = "الهامش",
                    ["terminal.freeMargin"] = "الهامش الحر",
                    ["terminal.orders"] = "الأوامر",
                    ["terminal.totalPnl"] = "إجمالي الربح والخسارة",
                    ["app.connected"] = "متصل",
                    ["app.disconnected"] = "غير متصل",
                    ["nav.navigator"] = "المتصفح",
                    ["nav.accounts"] = "الحسابات",
                    ["nav.indicators"] = "المؤشرات",
                    ["nav.trend"] = "الاتجاه",
                    ["nav.oscillators"] = "المذبذبات",
                    ["nav.scripts"] = "النصوص البرمجية",
                    ["nav.attached"] = "مُرفق",
                    ["marketWatch.title"] = "مراقبة السوق",
                    ["marketWatch.search"] = "ابحث عن رمز…",
                    ["marketWatch.symbol"] = "الرمز",
                    ["marketWatch.bid"] = "Bid",
                    ["marketWatch.ask"] = "Ask",
                    ["marketWatch.spread"] = "الفارق",
                    ["marketWatch.chartWindow"] = "نافذة الرسم البياني",
                    ["marketWatch.hideSymbol"] = "إخفاء الرمز",
                    ["terminal.tabTrade"] = "التداول",
                    ["terminal.tabHistory"] = "تاريخ الحساب",
                    ["nav.news"] = "أخبار",
                    ["terminal.noPositions"] = "لا توجد صفقات مفتوحة",
                    ["order.buy"] = "شراء",
                    ["order.sell"] = "بيع",
                    ["order.modify"] = "تعديل",
                    ["order.close"] = "إغلاق",
                    ["chart.add"] = "+ رسم بياني",
                },
            };

        // Declared after the static fields it depends on so they are set first.
        public static Loc Instance { get; } = new Loc();
    }
}
