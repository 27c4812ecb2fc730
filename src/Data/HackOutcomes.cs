/*
 * Turns a hacked item's prefab key and hack result into a random flavour message in two languages.
 * GetStoryGroup sorts the key into one of six story groups by substring checks. PickStory uses the
 * outcome to choose a table: the dud, success or jackpot text for that group, or the key-found
 * list, which ignores the group. It then draws one entry uniformly with Unity's global random
 * generator. The tables are static readonly and built once on first use, so the class keeps no
 * mutable state of its own, but each pick advances UnityEngine.Random's shared state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoMarketHub.Data
{
    /// <summary>
    /// Story-rich random outcomes for each hack tier, grouped by item storyline class
    /// </summary>
    public static class HackOutcomes
    {
        /// <summary>
        /// Dud texts for each story group. PickStory also falls back here for any outcome other
        /// than Success, Jackpot or AccessKeyBurned. Each value is an array of (English, Russian)
        /// pairs that describe the same event, so a new line must be added as a pair. Every group
        /// GetStoryGroup can return has a key here, and the dictionary indexer in PickStory needs
        /// that, because a missing group throws KeyNotFoundException. Array lengths may differ:
        /// DigitalElectronics holds seven lines and the others six, and each line in a group is
        /// equally likely.
        /// </summary>
        private static readonly Dictionary<HackStoryGroup, (string en, string ru)[]> DudPool = new()
        {
            [HackStoryGroup.DigitalElectronics] = new (string, string)[]
            {
                ("Only 4,000 blurry cat selfies and a cracked motherboard. Completely worthless.", "В памяти только 4000 размытых фото кота и дохлая плата. Никому не нужно."),
                ("Drive was zero-wiped by corporate security before evacuation. Brick status.", "Накопитель затёрт нулями службой безопасности перед эвакуацией. Кирпич."),
                ("Nothing inside except spam receipts and expired discount coupons.", "Внутри сплошные спам-рассылки и просроченные скидочные купоны."),
                ("Battery leaked across the flash chip; all sectors corrupted beyond recovery.", "Батарея вытекла прямо на чип памяти — сектора выгорели без шансов."),
                ("Turns out it's just a hollow plastic store display prop. Zero data.", "Оказался пустотелым выставочным муляжом из пластика. Данных ноль."),
                ("Locked behind an unrecoverable quantum wipe — shorted itself out on boot.", "Сработало самоуничтожение прошивки при подключении — экран погас навсегда."),
                ("All it held was an empty tax spreadsheet and 120 GB of corrupted temp logs.", "Внутри только пустая таблица отчётов и 120 ГБ битого кэша.")
            },
            [HackStoryGroup.CamerasAndVhs] = new (string, string)[]
            {
                ("Overexposed blank film — just blinding white static and dust.", "Плёнка полностью засвечена — один белый шум и пыль."),
                ("Tape snapped inside the spool and chewed itself into useless confetti.", "Лента зажевалась в катушке и порвалась в труху — смотреть нечего."),
                ("Only 45 minutes of footage staring at a dark brick wall.", "На записи 45 минут съёмки тёмной кирпичной стены. Пустышка."),
                ("Lens was cracked and the memory card had been removed beforehand.", "Линза треснута, а карту памяти кто-то вытащил задолго до вас."),
                ("Recording corrupted by monster EMF interference. Pure garbage.", "Электромагнитная помеха от монстра начисто убила весь кадр."),
                ("Just a dull vacation clip of someone's soggy sandwich.", "Только скучный ролик про чей-то размокший бутерброд.")
            },
            [HackStoryGroup.TechHardware] = new (string, string)[]
            {
                ("Gutted shell stuffed with scrap wiring and burnt-out capacitors.", "Внутри выпотрошенный каркас, старые провода и сгоревшие конденсаторы."),
                ("Print head fused into a solid lump of cheap melted plastic.", "Сопло намертво сплавилось в кусок дешёвого пластика — на свалку."),
                ("Coolant leaked everywhere and corroded every valuable circuit inside.", "Охладитель вытек и разъел все дорогие микросхемы в труху."),
                ("Just an old obsolete training rig with dummy weights inside.", "Оказался учебным макетом с бетонным грузом внутри вместо начинки."),
                ("Core processor missing — someone already stripped it clean before us.", "Главный блок уже кто-то выкрутил до нас, осталась пустая коробка."),
                ("Fuse blew during teardown and fried the remaining diagnostics board.", "При разборе выбило предохранитель, спалив остатки платы.")
            },
            [HackStoryGroup.AntiquesAndJewelry] = new (string, string)[]
            {
                ("Hidden compartment was completely empty — only cobwebs and moth dust.", "Потайной отсек оказался абсолютно пустым — только паутина и пыль."),
                ("Cheap gilded brass and dyed glass. Collectors laughed it off the market.", "Дешёвая позолоченная латунь и цветное стекло. Скупщики забраковали."),
                ("Spring mechanism snapped in your hands; inside was just stuffed newspaper.", "Механизм рассыпался в руках, а внутри была набита старая газета."),
                ("Fake replica stamped 'Souvenir Shop' right under the hinge.", "Подделка! На внутренней петле нашлось клеймо «Сувенирная лавка»."),
                ("Moisture rotted out the velvet lining and ruined the inlay stones.", "Сырость сожрала бархат и испортила инкрустацию — цена упала в ноль."),
                ("Just a dead spider and a rusty hairpin tucked behind the dial.", "За циферблатом нашлись только дохлый паук и ржавая шпилька.")
            },
            [HackStoryGroup.MysticRelics] = new (string, string)[]
            {
                ("Mana matrix fizzled out — now it's just a dull grey paperweight.", "Магический заряд полностью выдохся — остался обычный серый булыжник."),
                ("Cracked open to reveal dried mud and cheap glow-in-the-dark paint.", "Внутри оказалась засохшая глина, намазанная светящейся краской."),
                ("Rune sequence collapsed; the relic lost all resonance and market appeal.", "Рунический контур оборвался — артефакт потерял силу и ценность."),
                ("Only a foul sulfur puff escaped, leaving an empty charred shell.", "Вышел лишь едкий дымок, оставив пустую обугленную оболочку."),
                ("Turned out to be a stage magician's trick box with a broken spring.", "Оказался дешёвым реквизитом фокусника со сломанной пружинкой."),
                ("Curse backfired mildly and wiped the arcane sheen right off it.", "Проклятие слегка хлопнуло и смыло с предмета весь магический блеск.")
            },
            [HackStoryGroup.MysteryContainers] = new (string, string)[]
            {
                ("Hollow porcelain shell filled with ordinary sawdust.", "Полая скорлупа, набитая самыми обычными древесными опилками."),
                ("Cracked clean open — nothing inside except fossilized yolk dust.", "Вскрытие показало лишь сухую окаменелую труху. Ничего ценного."),
                ("Cheap plaster cast painted to look exotic. Zero collector interest.", "Оказалось гипсовой подделкой под экзотику — скупщики не берут."),
                ("Wait... it's literally just an empty decorative shell. Total bust.", "Внутри звенящая пустота. Полный провал."),
                ("Smelled awful inside and disintegrated as soon as air hit it.", "Завоняло тухлятиной и рассыпалось сразу после контакта с воздухом."),
                ("Someone already drilled the bottom and drained whatever was inside.", "Кто-то уже просверлил дно до нас и забрал всё содержимое.")
            }
        };

        /// <summary>
        /// Success texts, six pairs for each group. The keys must cover the same six groups as
        /// DudPool and JackpotPool, because PickStory indexes whichever pool the outcome selects
        /// with the result of GetStoryGroup and has no fallback for a missing key. An empty array
        /// would leave no valid index for the random draw in PickStory, so each group needs at
        /// least one pair.
        /// </summary>
        private static readonly Dictionary<HackStoryGroup, (string en, string ru)[]> SuccessPool = new()
        {
            [HackStoryGroup.DigitalElectronics] = new (string, string)[]
            {
                ("Extracted an unencrypted corporate contact list and shift codes!", "Удалось вытащить незашифрованную базу контактов и коды смен!"),
                ("Found an unreleased prototype schematic tucked in a hidden partition!", "На скрытом разделе нашлись чертежи невышедшего прототипа!"),
                ("Recovered rare Syndicate telemetry logs — brokers will pay extra.", "Восстановлена редкая телеметрия Синдиката — брокеры доплатят!"),
                ("Bypassed PIN and uncovered private offshore account statements.", "Обошли ПИН-код и нашли выписки по закрытым счетам."),
                ("Pulled clean firmware source files sought by rival tech scavengers.", "Слиты исходники прошивки, за которыми охотятся техно-скупщики."),
                ("Found a working internal memo detailing abandoned supply caches.", "В переписке нашли координаты забытых корпоративных тайников!")
            },
            [HackStoryGroup.CamerasAndVhs] = new (string, string)[]
            {
                ("Developed crystal-clear footage of an anomaly — researchers want it!", "Проявлены чёткие кадры аномалии — исследователи готовы переплатить!"),
                ("Captured high-res photos of restricted sector vaults on the roll.", "На кадрах засветились схемы закрытых хранилищ сектора!"),
                ("Recovered a candid clip of an executive breaking safety protocols.", "Найдена запись, где директор грубо нарушает протокол — отличный компромат!"),
                ("The tape holds rare acoustic recordings of subterranean creatures.", "На ленте записаны редкие звуки подземных тварей — ценная находка!"),
                ("Found hidden micro-film negatives tucked behind the shutter plate.", "За затворной шторкой нашлась спрятанная микроплёнка!"),
                ("Clean time-stamped evidence from the night the facility went dark.", "Чёткая запись с таймкодом из той самой ночи, когда объект пропал со связи.")
            },
            [HackStoryGroup.TechHardware] = new (string, string)[]
            {
                ("Salvaged an intact military-grade micro-controller from the housing!", "Внутри уцелел редкий армейский микроконтроллер!"),
                ("Found a sealed vial of pure stabilizer isotope inside the core bay.", "В сервисном отсеке нашли целую капсулу чистого стабилизатора!"),
                ("Recovered precious platinum-iridium nozzle and calibration optics.", "Удалось снять платино-иридиевый узел и прецизионную оптику."),
                ("Inside the chassis sat an undocumented experimental power cell.", "Внутри корпуса был спрятан экспериментальный энергоэлемент!"),
                ("Extracted intact cryogenic sensor arrays worth serious money.", "Извлечены неповреждённые крио-сенсоры — на бирже идут с наценкой!"),
                ("Discovered factory override chips tucked inside the cooling manifold.", "В охлаждающем контуре завалялись заводские чипы разблокировки.")
            },
            [HackStoryGroup.AntiquesAndJewelry] = new (string, string)[]
            {
                ("Found a hidden velvet drawer holding three uncut tourmalines!", "В потайном ящичке нашлись три необработанных турмалина!"),
                ("Verified genuine 18th-century master hallmark under the patina!", "Под патиной вскрылось подлинное клеймо мастера XVIII века!"),
                ("Tucked behind the gearwork was a sealed wax-stamped heirloom deed.", "За шестерёнками лежала запечатанная сургучом фамильная грамота!"),
                ("Assay confirmed pure high-karat gold alloy instead of plating!", "Экспертиза подтвердила чистое высокопробное золото вместо напыления!"),
                ("Secret false bottom revealed an antique silver signet ring.", "За двойным дном прятался старинный серебряный перстень!"),
                ("Found hidden cipher notes engraved along the inner bezel.", "На внутренней оправе откопали тайную шифрованную гравировку.")
            },
            [HackStoryGroup.MysticRelics] = new (string, string)[]
            {
                ("Decoded a dormant resonance glyph — the relic glows twice as bright!", "Расшифрована спящая руна — артефакт засиял вдвое ярче!"),
                ("Unlocked an inner astral chamber pulsing with pure ether!", "Вскрыта внутренняя астральная полость с чистым эфиром!"),
                ("Stabilized the arcane core; occult collectors are bidding up fast.", "Ядро стабилизировано — оккультные скупщики сразу подняли ставку!"),
                ("Translated forgotten incantations etched into the inner core.", "Переведены древние письмена, вырезанные внутри ядра."),
                ("Released a trapped wisp of concentrated mana inside the crystal.", "Внутри пробудился сгусток концентрированной маны!"),
                ("Revealed a rare star-map projection hidden beneath the surface.", "Поверхность открыла скрытую проекцию древней звёздной карты.")
            },
            [HackStoryGroup.MysteryContainers] = new (string, string)[]
            {
                ("Inside nestled a gleaming crystalline pearl with faint bioluminescence!", "Внутри лежала переливающаяся жемчужина со слабым свечением!"),
                ("Uncovered a preserved prehistoric amber specimen inside the shell.", "Под скорлупой оказался идеально сохранившийся янтарь с реликтовым жуком!"),
                ("Found a velvet pouch of rare foreign gold coins tucked inside.", "Внутри был спрятан мешочек со старинными золотыми монетами!"),
                ("Cracked the outer seal to reveal a pristine crystal core!", "Вскрыли внешнюю оболочку — а внутри чистое хрустальное ядро!"),
                ("Recovered an intact ancient clockwork chime hidden within.", "Внутри обнаружился рабочий миниатюрный часовой механизм!"),
                ("Found a miniature gilded cameo brooch wrapped in silk.", "Внутри в шёлке лежала миниатюрная золотая брошь.")
            }
        };

        /// <summary>
        /// Jackpot texts, five pairs for each group. The "JACKPOT!" prefix and its Russian
        /// counterpart are part of each stored string; PickStory adds nothing, so new entries have
        /// to include the prefix to read like the rest.
        /// </summary>
        private static readonly Dictionary<HackStoryGroup, (string en, string ru)[]> JackpotPool = new()
        {
            [HackStoryGroup.DigitalElectronics] = new (string, string)[]
            {
                ("JACKPOT! Cracked an unlocked Syndicate cold crypto-wallet worth a fortune!", "ДЖЕКПОТ! Взломан холодный крипто-кошелёк Синдиката с огромным балансом!"),
                ("JACKPOT! Found top-secret weapons R&D blueprints inside an encrypted vault!", "ДЖЕКПОТ! В скрытом томе лежали сверхсекретные чертежи оружия!"),
                ("JACKPOT! Recovered the CEO's blackmail archive — every broker wants a bid!", "ДЖЕКПОТ! Нарыли личный архив компромата директора — биржа сходит с ума!"),
                ("JACKPOT! Uncovered live root credentials to an orbital treasury node!", "ДЖЕКПОТ! Внутри нашлись рабочие рут-ключи от орбитального узла казны!"),
                ("JACKPOT! Extracted an ultra-rare AI kernel backup sought across sectors!", "ДЖЕКПОТ! Извлечён бэкап редчайшего ИИ-ядра — цена улетела в космос!")
            },
            [HackStoryGroup.CamerasAndVhs] = new (string, string)[]
            {
                ("JACKPOT! The footage proves a covert Taxman cover-up — priceless intel!", "ДЖЕКПОТ! На записи зафиксирована секретная операция Налоговика!"),
                ("JACKPOT! Caught the exact vault code of Sector-0 on high-speed film!", "ДЖЕКПОТ! На плёнке отчётливо виден код главного хранилища Сектора-0!"),
                ("JACKPOT! Only surviving recording of the legendary First Expedition!", "ДЖЕКПОТ! Единственная уцелевшая запись Первой Экспедиции!"),
                ("JACKPOT! Syndicate media brokers are fighting over this exclusive tape!", "ДЖЕКПОТ! Медиа-брокеры Синдиката устроили аукцион за эту кассету!"),
                ("JACKPOT! High-res frames reveal an unmapped motherlode anomaly!", "ДЖЕКПОТ! На снимках видна неизученная золотая жила аномалии!")
            },
            [HackStoryGroup.TechHardware] = new (string, string)[]
            {
                ("JACKPOT! Inside sat an intact quantum singularity stabilizer core!", "ДЖЕКПОТ! Внутри оказался нетронутый квантовый стабилизатор сингулярности!"),
                ("JACKPOT! Discovered a solid block of hyper-dense isotope alloy!", "ДЖЕКПОТ! В скрытом отсеке лежал слиток сверхплотного изотопа!"),
                ("JACKPOT! Factory prototype nano-assembler chip still sealed in vacuum!", "ДЖЕКПОТ! Найден запечатанный прототип нано-ассемблера!"),
                ("JACKPOT! Experimental anti-gravity coil retrieved intact — mega payout!", "ДЖЕКПОТ! Экспериментальная антиграв-катушка целой и невредимой!"),
                ("JACKPOT! Unmarked military blackbox module hidden under the casing!", "ДЖЕКПОТ! Под кожухом был вмонтирован секретный военный чёрный ящик!")
            },
            [HackStoryGroup.AntiquesAndJewelry] = new (string, string)[]
            {
                ("JACKPOT! Beneath the false back lay an imperial crown diamond!", "ДЖЕКПОТ! Под задней стенкой был замурован императорский алмаз!"),
                ("JACKPOT! Verified as the lost Royal Astronomer's personal piece — auction frenzy!", "ДЖЕКПОТ! Экспертиза признала утерянную королевскую реликвию!"),
                ("JACKPOT! Hidden compartment held a flawless pigeon-blood ruby!", "ДЖЕКПОТ! В тайнике лежал безупречный рубин «голубиная кровь»!"),
                ("JACKPOT! Unmarked treasure map coordinates inside lead to an ancient vault!", "ДЖЕКПОТ! Внутри нашлись координаты нетронутого королевского склепа!"),
                ("JACKPOT! Pure mythic meteoric gold core concealed under antique lacquer!", "ДЖЕКПОТ! Под старым лаком скрывался сердечник из метеоритного золота!")
            },
            [HackStoryGroup.MysticRelics] = new (string, string)[]
            {
                ("JACKPOT! Awakened a Mythic Astral Singularity inside the artifact!", "ДЖЕКПОТ! Внутри артефакта пробудилась мифическая астральная сингулярность!"),
                ("JACKPOT! True Philosopher's Catalyst revealed at the heart of the relic!", "ДЖЕКПОТ! В сердце артефакта открылся подлинный Философский катализатор!"),
                ("JACKPOT! Archmage inner seal shattered — pure crystallized eternity inside!", "ДЖЕКПОТ! Сломана печать архимага — внутри кристаллизованная вечность!"),
                ("JACKPOT! Ancient Void Oracle spoke a prophecy worth millions to collectors!", "ДЖЕКПОТ! Древний оракул Пустоты выдал пророчество — культы скупают всё!"),
                ("JACKPOT! Reality-bending prime shard uncovered beneath the outer runes!", "ДЖЕКПОТ! Под внешними рунами скрывался первородный осколок реальности!")
            },
            [HackStoryGroup.MysteryContainers] = new (string, string)[]
            {
                ("JACKPOT! Inside was a living golden-veined Void Pearl — collectors went wild!", "ДЖЕКПОТ! Внутри лежала живая золотая Жемчужина Пустоты!"),
                ("JACKPOT! Hatched a fossilized Star-Dragon crystal worth a small kingdom!", "ДЖЕКПОТ! Вскрыли окаменелый кристалл Звёздного дракона!"),
                ("JACKPOT! Sealed royal Faberge-grade mechanism packed with flawless gems!", "ДЖЕКПОТ! Внутри оказался ювелирный механизм, усыпанный чистейшими алмазами!"),
                ("JACKPOT! Secret cache of priceless ancient sovereign medallions inside!", "ДЖЕКПОТ! Скорлупа скрывала клад бесценных древних медальонов!"),
                ("JACKPOT! Pure iridescent cosmic core glowing inside — massive value spike!", "ДЖЕКПОТ! Внутри сияет переливчатое космическое ядро — цена взлетела!")
            }
        };

        /// <summary>
        /// Key-found texts, a flat array of four pairs not split by story group, because PickStory
        /// returns from it before the item is classified. Each entry has a one-in-four chance per
        /// AccessKeyBurned outcome.
        /// </summary>
        private static readonly (string en, string ru)[] KeyFoundPool = new[]
        {
            ("Extracted an encrypted Black Market Master Key! Item dismantled during decryption.", "Извлечён зашифрованный ключ-карта Чёрного выкупа! Предмет разобран при взломе."),
            ("Found a hidden Syndicate smuggler passchip wired into the core! Buyback access unlocked!", "Внутри оказался чип контрабандиста Синдиката! Вкладка «Выкуп» разблокирована!"),
            ("Decrypted a single-use Black Market frequency token — channel unlocked for this run!", "Расшифрован токен закрытой частоты Чёрного рынка — доступ открыт на весь забег!"),
            ("Uncovered a secret black-channel clearance key! Hardware burned out on extraction.", "Найден секретный ключ допуска на чёрный рынок! Носитель сгорел при извлечении.")
        };

        /// <summary>
        /// Maps a prefab key to a story group with case-insensitive substring tests run in a fixed
        /// order. The first match wins, and anything unmatched becomes MysteryContainers. Matches
        /// can fall anywhere in the key, not only on whole words, so "smartwatch" hits "watch" and
        /// lands in AntiquesAndJewelry. prefabKey must not be null, since ToLowerInvariant is
        /// called on it directly and would throw NullReferenceException. An empty string matches
        /// nothing and yields MysteryContainers.
        /// </summary>
        public static HackStoryGroup GetStoryGroup(string prefabKey)
        {
            // Lower-casing with the invariant culture makes "LaptopRed" and "laptopred" classify
            // the same, and it avoids culture-specific casing rules, so the lowercase literals
            // below compare the same way on every machine.
            var lower = prefabKey.ToLowerInvariant();
            // The order of these checks settles overlaps. A key containing both "phone" and
            // "camera" stops here as DigitalElectronics and never reaches the camera test, so
            // reordering these lines changes how such keys are grouped.
            if (lower.Contains("phone") || lower.Contains("laptop")) return HackStoryGroup.DigitalElectronics;
            // Reached only after the phone/laptop test fails, so "phonecamera" never gets here;
            // otherwise "camera" and "vhs" both route to CamerasAndVhs.
            if (lower.Contains("camera") || lower.Contains("vhs")) return HackStoryGroup.CamerasAndVhs;
            // "science" counts as a match anywhere in the key, so any key containing it becomes
            // TechHardware once the two earlier tests have failed.
            if (lower.Contains("printer") || lower.Contains("science")) return HackStoryGroup.TechHardware;
            // "gem" is a three-letter fragment, so any key containing it anywhere lands here
            // unless an earlier test already matched.
            if (lower.Contains("clock") || lower.Contains("watch") || lower.Contains("gem")) return HackStoryGroup.AntiquesAndJewelry;
            // The last explicit test before the fallback; "cube" and "cauldron" both map to
            // MysticRelics.
            if (lower.Contains("cube") || lower.Contains("cauldron")) return HackStoryGroup.MysticRelics;
            // Fallback for every key that none of the tests above matched, including the empty
            // string.
            return HackStoryGroup.MysteryContainers;
        }

        /// <summary>
        /// Returns one (English, Russian) message for an item's hack result. AccessKeyBurned draws
        /// from the key-found list without classifying the key. Every other outcome first
        /// classifies prefabKey, then draws from that group's dud, success or jackpot array. The
        /// pick within an array is uniform: a Success on a "laptop" key returns each of the six
        /// DigitalElectronics success lines with probability one in six. Nothing tracks earlier
        /// picks, so the same line can come back on consecutive calls.
        /// </summary>
        public static (string en, string ru) PickStory(string prefabKey, HackStatus outcome)
        {
            // Handled before GetStoryGroup, so the key-found text does not depend on the item
            // type, and a null prefabKey never reaches ToLowerInvariant for this outcome.
            if (outcome == HackStatus.AccessKeyBurned)
            {
                // Unity's integer Random.Range excludes its upper bound, so passing Length gives
                // an index from 0 to Length - 1, which is 0 to 3 for the four entries here.
                return KeyFoundPool[UnityEngine.Random.Range(0, KeyFoundPool.Length)];
            }

            // Classification runs on every call with nothing cached, so the same key always gets
            // the same group but a fresh random line.
            var currentGroup = GetStoryGroup(prefabKey);
            // Unhacked, or any other status not listed, falls through the discard arm to the dud
            // pool, so PickStory returns dud text instead of throwing for statuses that have no
            // table of their own.
            var sourcePool = outcome switch
            {
                HackStatus.Dud => DudPool[currentGroup],
                HackStatus.Success => SuccessPool[currentGroup],
                HackStatus.Jackpot => JackpotPool[currentGroup],
                _ => DudPool[currentGroup]
            };

            // The same exclusive-upper-bound draw as above; for the seven-line DigitalElectronics
            // dud array the index runs from 0 to 6.
            return sourcePool[UnityEngine.Random.Range(0, sourcePool.Length)];
        }
    }
}
