// Стенд-ин: заменяет PC/SC-обёртку CardBase (в стиле GemCard) и реальные считыватели.
// Каждый профиль карты Cards\*.xml (корень <Card>) в рабочей папке — отдельный считыватель
// "EMVCheck Sim <имя файла>", в котором лежит карта этого профиля (SimCard).
using System;
using System.IO;
using System.Linq;

namespace EMVCheckKNew2018
{
    public enum SHARE { Exclusive = 1, Shared = 2, Direct = 3 }
    public enum PROTOCOL { Undefined = 0, T0 = 1, T1 = 2, T0orT1 = 3, Raw = 4 }
    public enum CARD_PROTOCOL { Undefined = 0, T0 = 1, T1 = 2, T0orT1 = 3, Raw = 4 }
    public enum DISCONNECT { Leave = 0, Reset = 1, Unpower = 2, Eject = 3 }

    public class CardBase
    {
        const string prefix = "EMVCheck Sim ";
        public byte[] atr;
        SimCard card;

        static string dir { get { return Path.Combine(Directory.GetCurrentDirectory(), "Cards"); } }

        public string[] ListReaders()
        {
            return SimCard.profiles(dir).Select(p => prefix + Path.GetFileNameWithoutExtension(p)).ToArray();
        }

        public void Open() { }

        public void Close() { Disconnect(DISCONNECT.Unpower); }

        /// <summary>n = 2 — контактная карта, 1 — бесконтактная, 0 — карты нет</summary>
        public int IsCardInserted(string readerName, out int n)
        {
            string p = find(readerName);
            n = p == null ? 0 : SimCard.get(p).contact ? 2 : 1;
            return 0;
        }

        public void Connect(string reader, SHARE share, PROTOCOL protocol)
        {
            string p = find(reader);
            if (p == null) throw new Exception("Нет карты в считывателе " + reader);
            card = SimCard.get(p);
            atr = card.powerOn();
        }

        /// <summary>
        /// The disposition argument is ignored, and only the held card and its ATR are dropped. A
        /// PC/SC disconnect instead applies the disposition to the card, leaving, resetting,
        /// unpowering or ejecting it.
        /// </summary>
        public void Disconnect(DISCONNECT disposition)
        {
            card = null;
            atr = null;
        }

        public byte[] Transmit(byte[] command, bool case4, out byte[] SW)
        {
            if (card == null) throw new Exception("Нет соединения с картой");
            return card.process(command, out SW);
        }

        static string find(string name)
        {
            if (name == null || !name.StartsWith(prefix)) return null;
            return SimCard.profiles(dir).FirstOrDefault(p => prefix + Path.GetFileNameWithoutExtension(p) == name);
        }
    }
}
