/*
 * Picks which language the add-on's on-screen texts use and looks those texts up. When the setting
 * names a language, Refresh applies it directly. When the setting is Auto, Refresh reads the
 * game's current locale through reflection, maps the locale code to one of the table's language
 * names and stores the result. Get then reads from that language and falls back to English. Locale
 * probing is throttled and reflection lookups are cached, so Refresh can be called every frame.
 * All state is static and shared by every caller.
 */
using System.Reflection;
using UnityEngine;

namespace LastChance.Localization
{
    internal static class LastChanceLanguage
    {
        /// <summary>
        /// Always a key of Texts, because SetResolvedLanguage only stores names found in the table.
        /// It starts as English so Get works before the first Refresh.
        /// </summary>
        private static string _currentLanguage = "English";
        /// <summary>
        /// Raw setting, where any blank value becomes Auto. Auto is matched ignoring case, but any
        /// other value must match a Texts key exactly or it resolves to English.
        /// </summary>
        private static string _configuredLanguage = "Auto";

        /// <summary>
        /// Next unscaled time at which an Auto refresh may probe the locale. Zero means the next
        /// Refresh probes at once.
        /// </summary>
        private static float _nextDetectionAt;
        private static float _nextTypeResolutionAt;
        /// <summary>
        /// Set once either localization type has been found. After that, ResolveLocaleTypes never
        /// scans the assemblies again, even if the other type is still null.
        /// </summary>
        private static bool _typesResolved;
        private static System.Type _cachedLocalizationSettingsType;
        private static System.Type _cachedFallbackManagerType;
        /// <summary>
        /// Reflection lookups keyed by type, member name and whether the member is static. Misses
        /// are stored as null too, so a member a type lacks is searched for only once.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<(System.Type Type, string Name, bool Static), MemberInfo> LocaleMemberCache = new System.Collections.Generic.Dictionary<(System.Type Type, string Name, bool Static), MemberInfo>();

        /// <summary>
        /// The outer keys are the language names used both by the setting and by ResolveLanguage.
        /// Some languages have no rescue_prompt or being_helped entry, and Get returns the English
        /// text for those keys.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> Texts = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>
        {
            ["English"] = new System.Collections.Generic.Dictionary<string, string>
            {
                ["downed_title"] = "YOU ARE DOWN", ["tip"] = "TIP: HEALTH PACKS CAN HELP REVIVE YOU. A 100 HP PACK MAY BE OVERKILL!", ["rescue_prompt"] = "HOLD [{key}] TO HELP", ["being_helped"] = "A TEAMMATE IS HELPING — TIMER PAUSED", ["waiting"] = "WAITING FOR ASSISTANCE", ["help"] = "A teammate must transfer health to revive you.", ["progress"] = "REVIVE PROGRESS", ["give_up"] = "GIVE UP", ["expired"] = "TIME EXPIRED", ["revived"] = "REVIVED", ["seconds"] = "SECONDS REMAINING", ["invincibility"] = "INVINCIBILITY"
            },
            ["Português (Brasil)"] = new System.Collections.Generic.Dictionary<string, string>
            {
                ["downed_title"] = "VOCÊ FOI NOCAUTEADO", ["tip"] = "DICA: VOCÊ PODE USAR PACKS DE VIDA, USAR PACK DE 100 PODE SER UM DESPERDÍCIO!", ["rescue_prompt"] = "SEGURE {key} PARA AJUDAR", ["being_helped"] = "UM COLEGA ESTÁ AJUDANDO — TEMPO PAUSADO", ["waiting"] = "AGUARDANDO AJUDA", ["help"] = "Um colega precisa transferir vida para reviver você.", ["progress"] = "PROGRESSO DA REVIVIDA", ["give_up"] = "DESISTIR", ["expired"] = "TEMPO ESGOTADO", ["revived"] = "REANIMADO!", ["seconds"] = "SEGUNDOS RESTANTES", ["invincibility"] = "INVENCIBILIDADE"
            },
            ["Português (Portugal)"] = new System.Collections.Generic.Dictionary<string, string>
            {
                ["downed_title"] = "ESTÁS CAÍDO", ["tip"] = "DICA: PODES USAR PACKS DE VIDA PARA AJUDAR A REANIMAR. UM PACK DE 100 HP PODE SER EXCESSIVO!", ["waiting"] = "À ESPERA DE AJUDA", ["help"] = "Um colega tem de transferir vida para te reanimar.", ["progress"] = "PROGRESSO DA REANIMAÇÃO", ["give_up"] = "DESISTIR", ["expired"] = "TEMPO ESGOTADO", ["revived"] = "REANIMADO", ["seconds"] = "SEGUNDOS RESTANTES", ["invincibility"] = "INVENCIBILIDADE"
            },
            ["Español"] = new System.Collections.Generic.Dictionary<string, string>
            {
                ["downed_title"] = "ESTÁS HERIDO", ["tip"] = "CONSEJO: PUEDES USAR BOTIQUINES PARA AYUDAR A REVIVIR. ¡UNO DE 100 HP PUEDE SER EXCESIVO!", ["waiting"] = "ESPERANDO AYUDA", ["help"] = "Un compañero debe transferir salud para reanimarte.", ["progress"] = "PROGRESO DE REANIMACIÓN", ["give_up"] = "RENDIRSE", ["expired"] = "TIEMPO AGOTADO", ["revived"] = "REANIMADO", ["seconds"] = "SEGUNDOS RESTANTES", ["invincibility"] = "INVULNERABILIDAD"
            },
            ["Français"] = new System.Collections.Generic.Dictionary<string, string>
            {
                ["downed_title"] = "VOUS ÊTES À TERRE", ["tip"] = "ASTUCE : UTILISEZ DES KITS DE SOINS POUR AIDER À RÉANIMER. UN KIT DE 100 PV PEUT ÊTRE EXCESSIF !", ["waiting"] = "EN ATTENTE D’AIDE", ["help"] = "Un coéquipier doit transférer de la santé pour vous réanimer.", ["progress"] = "PROGRESSION DE RÉANIMATION", ["give_up"] = "ABANDONNER", ["expired"] = "TEMPS ÉCOULÉ", ["revived"] = "RÉANIMÉ", ["seconds"] = "SECONDES RESTANTES", ["invincibility"] = "INVULNÉRABILITÉ"
            },
            ["Deutsch"] = new System.Collections.Generic.Dictionary<string, string>
            {
                ["downed_title"] = "DU BIST AM BODEN", ["tip"] = "TIPP: DU KANNST HEILPAKETE ZUR WIEDERBELEBUNG VERWENDEN. EIN 100-HP-PAKET KÖNNTE VERSCHWENDUNG SEIN!", ["waiting"] = "WARTET AUF HILFE", ["help"] = "Ein Teammitglied muss Gesundheit übertragen, um dich wiederzubeleben.", ["progress"] = "WIEDERBELEBUNGSFORTSCHRITT", ["give_up"] = "AUFGEBEN", ["expired"] = "ZEIT ABGELAUFEN", ["revived"] = "WIEDERBELEBT", ["seconds"] = "VERBLEIBENDE SEKUNDEN", ["invincibility"] = "UNVERWUNDBARKEIT"
            },
            ["Italiano"] = new System.Collections.Generic.Dictionary<string, string>
            {
                ["downed_title"] = "SEI A TERRA", ["tip"] = "SUGGERIMENTO: USA I KIT MEDICI PER AIUTARE A RIANIMARE. UN KIT DA 100 HP POTREBBE ESSERE UNO SPRECO!", ["waiting"] = "IN ATTESA DI AIUTO", ["help"] = "Un compagno deve trasferire salute per rianimarti.", ["progress"] = "PROGRESSO DELLA RIANIMAZIONE", ["give_up"] = "ABBANDONA", ["expired"] = "TEMPO SCADUTO", ["revived"] = "RIANIMATO", ["seconds"] = "SECONDI RIMANENTI", ["invincibility"] = "INVULNERABILITÀ"
            },
            ["Русский"] = new System.Collections.Generic.Dictionary<string, string>
            {
                ["downed_title"] = "ВЫ СБИТЫ", ["tip"] = "СОВЕТ: ИСПОЛЬЗУЙТЕ АПТЕЧКИ ДЛЯ ПОМОЩИ В ВОСКРЕШЕНИИ. АПТЕЧКА НА 100 HP МОЖЕТ БЫТЬ ИЗЛИШНЕЙ!", ["waiting"] = "ОЖИДАНИЕ ПОМОЩИ", ["help"] = "Напарник должен передать здоровье, чтобы вас поднять.", ["progress"] = "ПРОГРЕСС ВОСКРЕШЕНИЯ", ["give_up"] = "СДАТЬСЯ", ["expired"] = "ВРЕМЯ ИСТЕКЛО", ["revived"] = "ВОСКРЕШЁН", ["seconds"] = "СЕКУНД ОСТАЛОСЬ", ["invincibility"] = "НЕУЯЗВИМОСТЬ"
            },
            ["日本語"] = new System.Collections.Generic.Dictionary<string, string>
            {
                ["downed_title"] = "ダウン中", ["tip"] = "ヒント：回復パックで仲間を蘇生できます。100 HP パックは使いすぎになるかもしれません！", ["waiting"] = "救助を待っています", ["help"] = "仲間から体力を受け取ると復活できます。", ["progress"] = "復活の進行状況", ["give_up"] = "あきらめる", ["expired"] = "時間切れ", ["revived"] = "復活しました", ["seconds"] = "残り秒数", ["invincibility"] = "無敵時間"
            },
            ["한국어"] = new System.Collections.Generic.Dictionary<string, string>
            {
                ["downed_title"] = "쓰러졌습니다", ["tip"] = "팁: 회복 팩으로 팀원을 소생시킬 수 있습니다. 100 HP 팩은 낭비일 수 있습니다!", ["waiting"] = "도움을 기다리는 중", ["help"] = "팀원이 체력을 전달하면 부활할 수 있습니다.", ["progress"] = "부활 진행도", ["give_up"] = "포기하기", ["expired"] = "시간 종료", ["revived"] = "부활했습니다", ["seconds"] = "남은 시간", ["invincibility"] = "무적 시간"
            },
            ["简体中文"] = new System.Collections.Generic.Dictionary<string, string>
            {
                ["downed_title"] = "你已倒地", ["tip"] = "提示：可以使用医疗包帮助队友复活。使用 100 HP 医疗包可能有些浪费！", ["waiting"] = "等待队友救援", ["help"] = "队友需要转移生命值才能复活你。", ["progress"] = "复活进度", ["give_up"] = "放弃", ["expired"] = "时间已结束", ["revived"] = "已复活", ["seconds"] = "剩余秒数", ["invincibility"] = "无敌时间"
            }
        };

        internal static void Refresh(string configuredLanguage)
        {
            // Null, empty or whitespace settings count as Auto.
            var normalizedConfigured = string.IsNullOrWhiteSpace(configuredLanguage) ? "Auto" : configuredLanguage;
            if (!string.Equals(normalizedConfigured, _configuredLanguage, System.StringComparison.Ordinal)) _configuredLanguage = normalizedConfigured;

            // An explicit language is applied on every call, with no throttle or probe. A name
            // that is not in Texts ends up as English.
            if (!string.Equals(_configuredLanguage, "Auto", System.StringComparison.OrdinalIgnoreCase))
            {
                SetResolvedLanguage(_configuredLanguage);
                return;
            }

            // The locale reflection probe is expensive; probe at most every 5s.
            if (Time.unscaledTime < _nextDetectionAt) return;
            // Unscaled time keeps the interval running even while the game's time scale is zero.
            // When no locale can be read, the language stays English until the next probe.
            _nextDetectionAt = Time.unscaledTime + 5f;
            SetResolvedLanguage(ResolveLanguage(TryDetectGameLocale()));
        }

        /// <summary>
        /// Changes the setting and applies it at once. For Auto, clearing the throttle makes the
        /// locale be read in this call rather than up to 5 s later.
        /// </summary>
        internal static void SetLanguage(string language)
        {
            _configuredLanguage = string.IsNullOrWhiteSpace(language) ? "Auto" : language;
            _nextDetectionAt = 0f; // force an immediate re-probe
            Refresh(_configuredLanguage);
        }

        /// <summary>
        /// Looks in the current language first, then English, then returns the key itself, so an
        /// unknown key shows as its own name instead of throwing. Example: with Español active,
        /// Get("rescue_prompt") returns the English HOLD [{key}] TO HELP, with the {key}
        /// placeholder left unreplaced.
        /// </summary>
        internal static string Get(string key)
        {
            if (Texts.TryGetValue(_currentLanguage, out var current) && current.TryGetValue(key, out var value)) return value;
            return Texts["English"].TryGetValue(key, out var fallback) ? fallback : key;
        }

        private static void SetResolvedLanguage(string language)
        {
            var resolved = !string.IsNullOrWhiteSpace(language) && Texts.ContainsKey(language) ? language : "English";
            if (string.Equals(_currentLanguage, resolved, System.StringComparison.Ordinal)) return;
            _currentLanguage = resolved;
        }

        /// <summary>
        /// Maps a locale code or display name to a Texts key. Underscores become hyphens and case
        /// is dropped, so pt_PT becomes pt-pt and picks Português (Portugal), as do pt-AO and
        /// pt-MZ. Any other pt code, or a name containing portugu, picks Português (Brasil). Every
        /// zh code, including zh-TW, maps to 简体中文, and anything unmatched, such as en-US, maps to
        /// English.
        /// </summary>
        private static string ResolveLanguage(string localeCode)
        {
            if (string.IsNullOrWhiteSpace(localeCode)) return "English";
            var code = localeCode.Trim().Replace('_', '-').ToLowerInvariant();
            if (code.Contains("portugu") || code == "pt" || code.StartsWith("pt-")) return code.Contains("pt-pt") || code.Contains("pt-ao") || code.Contains("pt-mz") ? "Português (Portugal)" : "Português (Brasil)";
            if (code == "es" || code.StartsWith("es-") || code.Contains("español")) return "Español";
            if (code == "fr" || code.StartsWith("fr-") || code.Contains("français")) return "Français";
            if (code == "de" || code.StartsWith("de-") || code.Contains("deutsch")) return "Deutsch";
            if (code == "it" || code.StartsWith("it-") || code.Contains("italiano")) return "Italiano";
            if (code == "ru" || code.StartsWith("ru-") || code.Contains("русский")) return "Русский";
            if (code == "ja" || code.StartsWith("ja-") || code.Contains("日本語")) return "日本語";
            if (code == "ko" || code.StartsWith("ko-") || code.Contains("한국어")) return "한국어";
            if (code == "zh" || code.StartsWith("zh-") || code.Contains("中文")) return "简体中文";
            return "English";
        }

        /// <summary>
        /// Returns the game's locale code, or null when none can be read. Each source sits in its
        /// own try block, so a reflection exception in the first source just moves on to the
        /// second.
        /// </summary>
        private static string TryDetectGameLocale()
        {
            try
            {
                ResolveLocaleTypes();
                // First source is the static SelectedLocale on LocalizationSettings, read through
                // Identifier.Code. If the code is missing or blank, the locale object's own
                // ToString is used. When the type was not found, ReadStaticMember returns null and
                // this block is skipped.
                var selectedLocale = ReadStaticMember(_cachedLocalizationSettingsType, "SelectedLocale");
                if (selectedLocale != null)
                {
                    var identifier = ReadInstanceMember(selectedLocale, "Identifier");
                    var codeValue = identifier == null ? null : ReadInstanceMember(identifier, "Code");
                    var locale = codeValue != null ? codeValue.ToString() : null;
                    if (!string.IsNullOrWhiteSpace(locale)) return locale;
                    locale = selectedLocale.ToString();
                    if (!string.IsNullOrWhiteSpace(locale)) return locale;
                }
            }
            catch { }

            // Second source is the first of these static members on LocalizationManager that is
            // non-null and gives a non-blank Identifier.Code. When a value has no code, its
            // ToString is used instead.
            try
            {
                ResolveLocaleTypes();
                foreach (var member in new[] { "ActiveLocale", "CurrentLocale", "Locale", "SelectedLocale" })
                {
                    var value = ReadStaticMember(_cachedFallbackManagerType, member);
                    if (value == null) continue;
                    var identifier = ReadInstanceMember(value, "Identifier");
                    var codeValue = identifier == null ? null : ReadInstanceMember(identifier, "Code");
                    var locale = codeValue != null ? codeValue.ToString() : value.ToString();
                    if (!string.IsNullOrWhiteSpace(locale)) return locale;
                }
            }
            catch { }
            return null;
        }

        // Resolved at most every 10s until one of the types is found; afterwards the cached
        // type references are reused.
        private static void ResolveLocaleTypes()
        {
            if (_typesResolved || Time.unscaledTime < _nextTypeResolutionAt) return;
            _nextTypeResolutionAt = Time.unscaledTime + 10f;
            _cachedLocalizationSettingsType =
                FindType("UnityEngine.Localization.Settings.LocalizationSettings") ??
                FindType("Unity.Localization.Settings.LocalizationSettings");
            _cachedFallbackManagerType = FindType("LocalizationManager");
            // Resolution counts as done when either type exists, so a game that has only one of
            // them stops paying for the assembly scan.
            _typesResolved = _cachedLocalizationSettingsType != null || _cachedFallbackManagerType != null;
        }

        /// <summary>
        /// Returns the first match in assembly load order, or null. With throwOnError set to false,
        /// GetType returns null for a missing name instead of throwing.
        /// </summary>
        private static System.Type FindType(string fullName)
        {
            foreach (var assembly in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(fullName, false);
                if (type != null) return type;
            }
            return null;
        }

        /// <summary>
        /// A null type yields null, which lets callers pass an unresolved type straight through. A
        /// property is preferred over a field of the same name and is read only when its getter is
        /// static. A property without a getter gives null.
        /// </summary>
        private static object ReadStaticMember(System.Type type, string name)
        {
            if (type == null) return null;
            var memberKey = (type, name, true);
            if (!LocaleMemberCache.TryGetValue(memberKey, out var member))
            {
                member = (MemberInfo)type.GetProperty(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) ??
                         type.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                LocaleMemberCache[memberKey] = member;
            }

            return member switch
            {
                PropertyInfo { GetMethod: { IsStatic: true } } property => property.GetValue(null, null),
                FieldInfo field => field.GetValue(null),
                _ => null
            };
        }

        /// <summary>
        /// The instance must not be null, since its runtime type drives the lookup, and callers
        /// check for null first. Because the cache is keyed by the runtime type, each locale class
        /// gets its own entry.
        /// </summary>
        private static object ReadInstanceMember(object instance, string name)
        {
            var type = instance.GetType();
            var memberKey = (type, name, false);
            if (!LocaleMemberCache.TryGetValue(memberKey, out var member))
            {
                member = (MemberInfo)type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) ??
                         type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                LocaleMemberCache[memberKey] = member;
            }

            return member switch
            {
                PropertyInfo property => property.GetValue(instance, null),
                FieldInfo field => field.GetValue(instance),
                _ => null
            };
        }
    }
}
