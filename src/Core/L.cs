using System.Collections.Generic;
using System.Globalization;

namespace DeskTwin.Core
{
    /// <summary>English / Arabic strings.
    /// XAML binds "{Binding [twins.title], Source={x:Static core:L.I}}"; code calls L.T("key").
    /// Switching language updates every open window at once (indexer refresh).</summary>
    public class L : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Shared instance that every static member reads. Static field initializers run in textual
        /// order, so this instance is built before En and Ar exist. The constructor must therefore
        /// never read the tables. Other instances can be created, but calling Set on them does not
        /// change what T returns.
        /// </summary>
        public static L I { get; } = new L();
        /// <summary>
        /// Holds only "en" or "ar", because the setter is private and Set normalizes its input. It
        /// starts as "en" no matter what Default() would return, so the chosen language takes
        /// effect only once Set is called.
        /// </summary>
        public string Lang { get; private set; } = "en";
        /// <summary>
        /// Bindings can read this flag, but they refresh only because Set raises a change event for
        /// it by name.
        /// </summary>
        public bool IsArabic => Lang == "ar";

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Replaces the current language and tells bindings to re-read their values. It raises both
        /// events even when the language has not changed.
        /// </summary>
        public void Set(string lang)
        {
            // The match is exact and case-sensitive. "ar" selects Arabic, while null, "AR" or
            // "ar-SA" all select English.
            Lang = lang == "ar" ? "ar" : "en";
            // "Item[]" is the property name WPF watches for indexer changes. Raising it makes
            // every "[key]" binding re-run the indexer. No event is raised for Lang itself, so a
            // binding on Lang would not refresh.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
            // Raised separately because "Item[]" covers only indexer bindings, not named
            // properties such as IsArabic.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsArabic"));
        }

        /// <summary>
        /// Reduces the UI culture to its two-letter code. For example, ar-EG or ar-SA gives "ar",
        /// and fr-FR or en-GB gives "en". The result is in the same form Set accepts.
        /// </summary>
        public static string Default()
        {
            // Default follows Windows: Arabic only if Windows itself is Arabic.
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar" ? "ar" : "en";
        }

        /// <summary>
        /// Delegates to the static T, so XAML bindings and code share one lookup and fallback path.
        /// The instance's own state plays no part; it always follows I.Lang.
        /// </summary>
        public string this[string key] => T(key);

        /// <summary>
        /// Resolves a key in three steps: the current language's table, then the English table,
        /// then the key text itself. For example, in Arabic mode a key present only in En returns
        /// the English text, and "no.such.key" returns "no.such.key". A null key throws, because
        /// Dictionary.TryGetValue rejects null keys.
        /// </summary>
        public static string T(string key)
        {
            // Chooses the table from the shared instance's language, not from any instance this
            // might be called through.
            var dict = I.Lang == "ar" ? Ar : En;
            // When this lookup fails in English mode, the next line repeats the same miss and then
            // falls through to the key.
            if (dict.TryGetValue(key, out var v)) return v;
            // This English fallback lets the Arabic table lag behind En without showing raw keys.
            if (En.TryGetValue(key, out var e)) return e;
            // Returning the key keeps callers from ever getting null. It also means that, in F, a
            // missing key becomes the format string.
            return key;
        }

        /// <summary>
        /// Looks up the text first, then fills its {0}, {1} placeholders from args. For example,
        /// F("err.numberTaken", 7) gives "Another twin already uses number 7." in English.
        /// string.Format throws FormatException if a text uses a placeholder index beyond the args
        /// passed, or contains a stray brace.
        /// </summary>
        public static string F(string key, params object[] args) => string.Format(T(key), args);

        /// <summary>
        /// Builds a count phrase in code instead of the tables, because Arabic needs a different
        /// noun form for each count range. For English, only 1 takes the singular.
        /// </summary>
        public static string Chats(int n)
        {
            // For English, 0, negatives and all counts other than 1 use the plural form, e.g. 0
            // gives "0 chats" and 5 gives "5 chats".
            if (!I.IsArabic) return n == 1 ? "1 chat" : n + " chats";
            // For one, the phrase is written out without a digit.
            if (n == 1) return "محادثة وحدة";
            // Arabic has a dual form for exactly two, so this returns a single word with no digit.
            if (n == 2) return "محادثتين";
            // Counts from 3 through 10 take the Arabic plural noun after the number, e.g. 5 gives
            // the number followed by the plural.
            if (n >= 3 && n <= 10) return n + " محادثات";
            // Every remaining count, including 0, 11 and above, and negatives, takes the singular
            // noun after the number, e.g. 11 gives "11" and the singular.
            return n + " محادثة";
        }

        /// <summary>
        /// English table, and the fallback for every key missing from Ar, so each key used anywhere
        /// should exist here. Keys are grouped by prefix. Texts with {0} or {1} are meant for F,
        /// and "\n" breaks lines in message boxes. Editing a placeholder here means checking the
        /// same key in Ar and every F call that passes arguments for it.
        /// </summary>
        private static readonly Dictionary<string, string> En = new Dictionary<string, string>
        {
            ["app.tagline"] = "Several Claude Desktop accounts on one PC",
            ["app.notAffiliated"] = "Not affiliated with or endorsed by Anthropic.",
            ["lang.switch"] = "العربية",

            ["main.title"] = "Main Claude",
            ["main.sub"] = "Your original install. DeskTwin never changes it.",
            ["twins.title"] = "Your twins",
            ["twins.empty"] = "No twins yet. Make one for each extra account, for example \"Work\".",

            ["btn.new"] = "New twin",
            ["btn.import"] = "Add existing folder",
            ["btn.copy"] = "Copy chats",
            ["btn.open"] = "Open",
            ["btn.edit"] = "Edit",
            ["btn.close"] = "Close it",
            ["btn.delete"] = "Delete",
            ["btn.undo"] = "Undo everything",
            ["btn.feedback"] = "Send feedback",
            ["btn.save"] = "Save",
            ["btn.create"] = "Create twin",
            ["btn.cancel"] = "Cancel",
            ["btn.activate"] = "Activate",
            ["btn.buy"] = "Buy a key ($4.99)",
            ["btn.deactivate"] = "Remove from this PC",
            ["btn.license"] = "Enter license key",
            ["btn.copyNow"] = "Copy selected",

            ["status.running"] = "Running",
            ["status.closed"] = "Closed",
            ["mode.isolated"] = "Own memory and settings",
            ["mode.shared"] = "Shares knowledge with main",
            ["mode.isolated.long"] = "Separate Claude Code memory, settings, skills and history. Nothing is shared with your main Claude.",
            ["mode.shared.long"] = "Uses the same CLAUDE.md, memory, skills and history as your main Claude. Only the sign-in is separate. Needed to copy sessions.",

            ["dlg.new"] = "New twin",
            ["dlg.edit"] = "Edit twin",
            ["dlg.import"] = "Add an existing folder",
            ["f.name"] = "Name",
            ["f.name.hint"] = "Shown on the desktop shortcut, e.g. Work 1",
            ["f.number"] = "Icon number",
            ["f.color"] = "Badge colour",
            ["f.mode"] = "Knowledge",
            ["f.note"] = "Note (optional)",
            ["f.note.hint"] = "e.g. the email you sign in with",
            ["f.folder"] = "Folder",
            ["f.import.hint"] = "Pick a folder you already start Claude with (--user-data-dir). It is never deleted by DeskTwin.",

            ["err.name"] = "Give it a name.",
            ["err.number"] = "Use a number from 1 to 99.",
            ["err.numberTaken"] = "Another twin already uses number {0}.",
            ["err.nameTaken"] = "Another twin already has this name.",
            ["err.folder"] = "This folder can't be used.",
            ["err.already"] = "This folder is already in DeskTwin.",
            ["err.claude"] = "Claude Desktop was not found. Install it from claude.ai/download, then open DeskTwin again.",
            ["err.store"] = "Only the Microsoft Store version of Claude is installed. DeskTwin needs the standard installer from claude.ai/download (it can sit next to the Store version).",
            ["note.storeAlias"] = "Microsoft Store version detected. Twins may not start; the standard installer from claude.ai/download is recommended.",
            ["note.modeChange"] = "Close and reopen this twin to apply the change.",
            ["note.running"] = "{0} is running. Close it first?",

            ["confirm.delete"] = "Delete \"{0}\"?\n\nIts shortcut is removed and its folder goes to the Recycle Bin (its sign-in and chats in that folder). Your main Claude is not touched.",
            ["confirm.deleteImported"] = "Remove \"{0}\" from DeskTwin?\n\nOnly the DeskTwin shortcut is removed. Your folder stays where it is.",
            ["confirm.undo"] = "Undo everything DeskTwin made?\n\n• Twin folders made by DeskTwin go to the Recycle Bin\n• DeskTwin shortcuts and icons are removed\n• Imported folders stay as they are\n• Your main Claude (%APPDATA%\\Claude and .claude) is not touched",
            ["done.undo"] = "Done. DeskTwin removed {0} twin(s). Your main Claude was not touched.",

            ["lic.title"] = "License",
            ["lic.needed"] = "A license key is needed to create and open twins.",
            ["lic.keyHint"] = "Paste the key from your email",
            ["lic.active"] = "Licensed",
            ["lic.promo"] = "Promo key",
            ["lic.where"] = "After buying, the key arrives by email and is shown on the order page.",
            ["lic.err.invalid"] = "This key is not valid.",
            ["lic.err.limit"] = "This key is already active on the maximum number of PCs. Remove it from another PC first.",
            ["lic.err.expired"] = "This key has expired.",
            ["lic.err.disabled"] = "This key was disabled.",
            ["lic.err.revoked"] = "This PC was removed from the key.",
            ["lic.err.network"] = "Could not reach the license server. Check your internet and try again.",
            ["lic.err.not_configured"] = "The store is not open yet. Please try again later.",
            ["lic.err.upstream"] = "The license server had a problem. Try again in a minute.",
            ["lic.offline"] = "Offline check. Connect to the internet within {0} day(s) to keep DeskTwin active.",
            ["lic.removed"] = "The license was removed from this PC.",

            ["copy.title"] = "Copy chats",
            ["copy.notMove"] = "Copy, not move: each chat stays in \"{0}\" and also appears in \"{1}\". You can continue it from either one.",
            ["copy.pickHint"] = "Pick the chats you want to copy.",
            ["copy.targetHint"] = "This is the sidebar of \"{0}\". Copied chats appear here, marked New.",
            ["copy.targetEmpty"] = "No chats here yet.",
            ["copy.pickFirst"] = "Pick chats to copy",
            ["copy.btn"] = "Copy {0} to {1}",
            ["copy.chipNew"] = "New",
            ["copy.chipThere"] = "Already there",
            ["copy.doneMsg"] = "Done. {0} copied to \"{1}\". They are still in \"{2}\" too.",
            ["copy.skipped"] = "{0} already there.",
            ["btn.closeWin"] = "Close",
            ["copy.from"] = "From",
            ["copy.to"] = "To",
            ["copy.account"] = "Account folder",
            ["copy.intro"] = "Copies chats from one sidebar to another so both can continue the same conversation. The original stays where it is.",
            ["copy.needShared"] = "These two don't share knowledge, so the chat history would be missing on the other side. Set the twin to \"Shares knowledge with main\" first.",
            ["copy.noAccount"] = "Open Claude Code once in \"{0}\" (sign in and start any chat), close it, then come back.",
            ["copy.mustClose"] = "\"{0}\" has to be closed while copying.",
            ["copy.warn"] = "Don't type in the same chat from two accounts at the same time. Tokens count on the account that sends the message; the first reply after switching costs more because the cache does not move.",
            ["copy.done"] = "Copied {0}. Already there: {1}.",
            ["copy.none"] = "No sessions found here.",
            ["copy.same"] = "Pick two different places.",

            ["taskbar.note"] = "The number shows on the desktop shortcut. The taskbar keeps the normal Claude icon.",
            ["shortcut.made"] = "Shortcut created on your desktop: {0}\n\nTwo tips:\n• Connectors: when the browser says it is connected, don't click \"Open Claude\". Go back to the twin and click Connect again.\n• Email sign-in: open the link on your phone, get a code, and type it in the twin.",

            ["tips.title"] = "Two tips for twins",
            ["tips.connectors"] = "Connectors and apps: when the browser says it is connected, don't click \"Open Claude\" (it opens your main Claude). Go back to the twin and click Connect again.",
            ["tips.email"] = "Email sign-in: open the link on your phone, choose to get a code, and type the code in the twin window.",

            ["main.label"] = "Main",
        };

        /// <summary>
        /// Arabic table, selected when Lang is "ar". It must use the same placeholder indices as En
        /// for each key, because F passes the same arguments in both languages. Any key left out
        /// here shows its English text instead. Quoted names use the «» marks around the {0}
        /// placeholders.
        /// </summary>
        private static readonly Dictionary<string, string> Ar = new Dictionary<string, string>
        {
            ["app.tagline"] = "أكثر من حساب Claude Desktop على نفس الجهاز",
            ["app.notAffiliated"] = "غير تابع لـ Anthropic ولا معتمد منها.",
            ["lang.switch"] = "English",

            ["main.title"] = "Claude الرئيسي",
            ["main.sub"] = "التثبيت الأصلي عندك. DeskTwin ما بيغيّر فيه إشي.",
            ["twins.title"] = "النسخ",
            ["twins.empty"] = "ما في نسخ لسا. اعمل نسخة لكل حساب إضافي، مثلًا «الشغل».",

            ["btn.new"] = "نسخة جديدة",
            ["btn.import"] = "إضافة مجلد موجود",
            ["btn.copy"] = "نسخ محادثات",
            ["btn.open"] = "افتح",
            ["btn.edit"] = "تعديل",
            ["btn.close"] = "سكّرها",
            ["btn.delete"] = "حذف",
            ["btn.undo"] = "تراجع عن كل شي",
            ["btn.feedback"] = "أرسل رأيك",
            ["btn.save"] = "حفظ",
            ["btn.create"] = "اعمل النسخة",
            ["btn.cancel"] = "إلغاء",
            ["btn.activate"] = "تفعيل",
            ["btn.buy"] = "اشتري مفتاح (4.99$)",
            ["btn.deactivate"] = "إزالة من هذا الجهاز",
            ["btn.license"] = "أدخل مفتاح الترخيص",
            ["btn.copyNow"] = "انسخ المحدد",

            ["status.running"] = "شغّالة",
            ["status.closed"] = "مسكّرة",
            ["mode.isolated"] = "ذاكرة وإعدادات خاصة",
            ["mode.shared"] = "بتشارك المعرفة مع الرئيسي",
            ["mode.isolated.long"] = "ذاكرة Claude Code وإعداداته ومهاراته وسجله لحالها. ما في إشي مشترك مع الرئيسي.",
            ["mode.shared.long"] = "بتستعمل نفس CLAUDE.md والذاكرة والمهارات والسجل تبع الرئيسي. بس تسجيل الدخول منفصل. لازم هالوضع لنسخ الجلسات.",

            ["dlg.new"] = "نسخة جديدة",
            ["dlg.edit"] = "تعديل النسخة",
            ["dlg.import"] = "إضافة مجلد موجود",
            ["f.name"] = "الاسم",
            ["f.name.hint"] = "بيطلع على اختصار سطح المكتب، مثل Work 1",
            ["f.number"] = "الرقم على الأيقونة",
            ["f.color"] = "لون الشارة",
            ["f.mode"] = "المعرفة",
            ["f.note"] = "ملاحظة (اختياري)",
            ["f.note.hint"] = "مثلًا الإيميل اللي بتدخل فيه",
            ["f.folder"] = "المجلد",
            ["f.import.hint"] = "اختار مجلد بتشغّل Claude منه أصلًا بأمر user-data-dir. هالمجلد ما رح ينحذف أبدًا.",

            ["err.name"] = "اكتب اسم.",
            ["err.number"] = "اختار رقم من 1 لـ 99.",
            ["err.numberTaken"] = "في نسخة ثانية مستعملة الرقم {0}.",
            ["err.nameTaken"] = "في نسخة ثانية بنفس الاسم.",
            ["err.folder"] = "ما بنقدر نستعمل هالمجلد.",
            ["err.already"] = "هالمجلد مضاف أصلًا.",
            ["err.claude"] = "ما لقينا Claude Desktop. نزّله من claude.ai/download وافتح DeskTwin من جديد.",
            ["err.store"] = "المثبّت عندك هو نسخة Microsoft Store بس. DeskTwin بده المثبّت العادي من claude.ai/download (بيقدر يكون جنب نسخة Store).",
            ["note.storeAlias"] = "لقينا نسخة Microsoft Store. ممكن النسخ ما تشتغل، والأفضل المثبّت العادي من claude.ai/download.",
            ["note.modeChange"] = "سكّر النسخة وافتحها من جديد عشان التغيير يمشي.",
            ["note.running"] = "«{0}» شغّالة. نسكّرها أول؟",

            ["confirm.delete"] = "نحذف «{0}»؟\n\nبينشال الاختصار، ومجلدها بيروح لسلة المحذوفات (فيه تسجيل دخولها ومحادثاتها). Claude الرئيسي ما بينلمس.",
            ["confirm.deleteImported"] = "نشيل «{0}» من DeskTwin؟\n\nبينشال اختصار DeskTwin بس، ومجلدك بيضل مكانه.",
            ["confirm.undo"] = "نتراجع عن كل شي عمله DeskTwin؟\n\n• مجلدات النسخ اللي عملها DeskTwin بتروح لسلة المحذوفات\n• اختصارات وأيقونات DeskTwin بتنشال\n• المجلدات المضافة بتضل زي ما هي\n• Claude الرئيسي (%APPDATA%\\Claude و.claude) ما بينلمس",
            ["done.undo"] = "تم. DeskTwin شال {0} نسخة. Claude الرئيسي ما انلمس.",

            ["lic.title"] = "الترخيص",
            ["lic.needed"] = "لازم مفتاح ترخيص عشان تعمل نسخ وتفتحها.",
            ["lic.keyHint"] = "الصق المفتاح من الإيميل",
            ["lic.active"] = "مفعّل",
            ["lic.promo"] = "مفتاح ترويجي",
            ["lic.where"] = "بعد الشراء المفتاح بيوصلك بالإيميل وبيطلع بصفحة الطلب.",
            ["lic.err.invalid"] = "المفتاح مش صحيح.",
            ["lic.err.limit"] = "المفتاح مفعّل على أقصى عدد أجهزة. شيله من جهاز ثاني أول.",
            ["lic.err.expired"] = "المفتاح انتهت مدته.",
            ["lic.err.disabled"] = "المفتاح موقوف.",
            ["lic.err.revoked"] = "هالجهاز انشال من المفتاح.",
            ["lic.err.network"] = "ما قدرنا نوصل لسيرفر الترخيص. تأكد من النت وجرّب كمان مرة.",
            ["lic.err.not_configured"] = "المتجر لسا ما فتح. جرّب بعدين.",
            ["lic.err.upstream"] = "صار خلل بسيرفر الترخيص. جرّب بعد دقيقة.",
            ["lic.offline"] = "فحص بدون نت. اتصل بالنت خلال {0} يوم عشان يضل DeskTwin مفعّل.",
            ["lic.removed"] = "انشال الترخيص من هالجهاز.",

            ["copy.title"] = "نسخ محادثات",
            ["copy.notMove"] = "نسخ مش نقل: كل محادثة بتضل بـ«{0}» وبتطلع كمان بـ«{1}»، وبتقدر تكمّلها من الثنتين.",
            ["copy.pickHint"] = "اختار المحادثات اللي بدك تنسخها.",
            ["copy.targetHint"] = "هاد الشريط الجانبي تبع «{0}». المحادثات المنسوخة بتطلع هون بعلامة «جديد».",
            ["copy.targetEmpty"] = "ما في محادثات هون لسا.",
            ["copy.pickFirst"] = "اختار محادثات للنسخ",
            ["copy.btn"] = "انسخ {0} لـ«{1}»",
            ["copy.chipNew"] = "جديد",
            ["copy.chipThere"] = "موجودة",
            ["copy.doneMsg"] = "تم. انتسخت {0} لـ«{1}»، وبتضل بـ«{2}» كمان.",
            ["copy.skipped"] = "موجودة من قبل: {0}.",
            ["btn.closeWin"] = "سكّر",
            ["copy.from"] = "من",
            ["copy.to"] = "إلى",
            ["copy.account"] = "مجلد الحساب",
            ["copy.intro"] = "بينسخ محادثات من شريط جانبي لثاني، فبتقدر تكمّل نفس المحادثة من الجهتين. الأصل بيضل مكانه.",
            ["copy.needShared"] = "هدول الثنتين ما بيتشاركوا المعرفة، فسجل المحادثة رح يكون ناقص بالجهة الثانية. خلّي النسخة «بتشارك المعرفة مع الرئيسي» أول.",
            ["copy.noAccount"] = "افتح Claude Code مرة وحدة بـ«{0}» (سجّل دخول وابدأ أي محادثة)، سكّرها، وارجع.",
            ["copy.mustClose"] = "لازم «{0}» تكون مسكّرة وقت النسخ.",
            ["copy.warn"] = "لا تكتب بنفس المحادثة من حسابين بنفس الوقت. التوكنز بتنحسب على الحساب اللي بعت الرسالة، وأول رد بعد التبديل أغلى لأن الكاش ما بينتقل.",
            ["copy.done"] = "انتسخ {0}. موجود من قبل: {1}.",
            ["copy.none"] = "ما في جلسات هون.",
            ["copy.same"] = "اختار مكانين مختلفين.",

            ["taskbar.note"] = "الرقم بيطلع على اختصار سطح المكتب. شريط المهام بيضل بأيقونة Claude العادية.",
            ["shortcut.made"] = "انعمل اختصار على سطح المكتب: {0}\n\nنصيحتين:\n• الكونكترز: لما المتصفح يحكي إنه انربط، لا تكبس «Open Claude». ارجع للنسخة واكبس Connect كمان مرة.\n• الدخول بالإيميل: افتح الرابط من تلفونك، خذ كود، واكتبه بالنسخة.",

            ["tips.title"] = "نصيحتين للنسخ",
            ["tips.connectors"] = "الكونكترز والتطبيقات: لما المتصفح يحكي إنه انربط، لا تكبس «Open Claude» لأنه بيفتح Claude الرئيسي. ارجع للنسخة واكبس Connect كمان مرة.",
            ["tips.email"] = "الدخول بالإيميل: افتح الرابط من تلفونك، اختار تاخد كود، واكتب الكود بنافذة النسخة.",

            ["main.label"] = "الرئيسي",
        };
    }
}
