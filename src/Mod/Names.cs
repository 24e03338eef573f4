/*
 * Maps a boss scene key to the text shown for it. The bench scene gets a fixed label in either
 * language. Other keys use a Russian name from the table when Russian is active, and otherwise
 * show the key itself.
 */
using System.Collections.Generic;

namespace Encore
{
    // Display names of the boss scenes, with Russian translations.
    internal static class Names
    {
        internal static string Display(string boss)
        {
            // Checked before the table, so the bench label follows the language in both cases.
            if (boss == "RestScene") return L.T("— скамейка —", "— bench —");

            string ru;
            // A key missing from the table falls through to the English handling even when Russian
            // is active.
            if (L.IsRu && Ru.TryGetValue(boss, out ru)) return ru;
            // This one stored key is shown in English with the spelling "Second Sentinel" instead
            // of as stored. Its Russian entry is keyed by the stored spelling.
            if (boss == "Second Sentiel") return "Second Sentinel";
            return boss;
        }

        /// <summary>
        /// Keys must match the scene keys exactly, including the parenthesised variants.
        /// </summary>
        private static readonly Dictionary<string, string> Ru = new Dictionary<string, string>
        {
            { "Moss Mother", "Матерь Мхов" },
            { "Moss Mother (Weave_03)", "Матерь Мхов (две)" },
            { "Bell Beast", "Колокольный зверь" },
            { "Fourth Chorus", "Четвёртый Хор" },
            { "Great Conchflies", "Большие ракушечные мухи" },
            { "Lace in Deep Docks", "Лейс (Глубокие доки)" },
            { "The Last Judge", "Последняя судья" },
            { "Moorwing", "Топекрыл" },
            { "Phantom", "Фантом" },
            { "Savage Beastfly in Chapel of The Beast", "Дикая зверомуха (Капелла Зверя)" },
            { "Sister Splinter", "Сестра Лучина" },
            { "Skull Tyrant", "Тиран Череп" },
            { "Widow", "Вдова" },
            { "Broodmother", "Матерь рода" },
            { "Cogwork Dancers", "Заводные танцоры" },
            { "Disgraced Chef Lugoli", "Опальная повариха Луголи" },
            { "Father of the Flame", "Отец пламени" },
            { "First Sinner", "Первая грешница" },
            { "Forebrothers Signis & Gron", "Старшие братья Сигнис и Грон" },
            { "Garmond & Zaza", "Гармонд и Заза" },
            { "Grand Mother Silk", "Верховная матерь Шёлка" },
            { "Groal the Great", "Гроал Великий" },
            { "Lace in the Cradle", "Лейс (Колыбель)" },
            { "Raging Conchfly", "Разъярённая ракушечная муха" },
            { "Savage Beastfly in Far Fields", "Дикая зверомуха (Дальние поля)" },
            { "Second Sentiel", "Второй Страж" },
            { "Shakra", "Шакра" },
            { "The Unravelled", "Распутыватель" },
            { "Trobbio", "Троббио" },
            { "Voltvyrm", "Червевольт" },
            { "Bell Eater", "Пожиратель колоколов" },
            { "Clover Dancers", "Клеверные танцоры" },
            { "Crawfather", "Отец каров" },
            { "Crust King Khann", "Коралловый король Хан" },
            { "Gurr the Outcast", "Изгой Гурр" },
            { "Lost Garmond", "Пропащий Гармонд" },
            { "Lost Lace", "Пропащая Лейс" },
            { "Nyleth", "Найлет" },
            { "Palestag", "Бледнорожка" },
            { "Pinstress", "Булавочница" },
            { "Plasmified Zango", "Плазмифицированный Занго" },
            { "Shrine Guardian Seth", "Страж алтаря Сет" },
            { "Skarrsinger Karmelita", "Поющая Скарру Кармелита" },
            { "Tormented Trobbio", "Истерзанный Троббио" },
            { "Watcher at the Edge", "Пограничный Наблюдатель" },
            { "Forum Battle", "Форум (битва)" },
            { "Coral Tower Battle", "Коралловая башня (битва)" }
        };
    }
}
