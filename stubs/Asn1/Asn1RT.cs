// Stand-in for the Unigone ASN.1 runtime (Unigone.Asn1RT), a commercial library we do not have.
// A small working BER runtime with the members src calls: the primitive kinds (INTEGER, ENUMERATED,
// OCTET STRING, BIT STRING), SEQUENCE, CHOICE, SEQUENCE OF, an open type, SetValue/ResetType/PrintableValue,
// IEncoder/IDecoder and a print writer. The bytes are produced and read by System.Formats.Asn1.
//
// Generated types describe their fields with accessor methods marked [Tag(n)]: n is the context tag of the
// field (SEQUENCE) or alternative (CHOICE), and the method's return type is the field's type. Tagging is
// IMPLICIT, except for CHOICE and open-type values, which get an EXPLICIT [n] wrapper so decoding is unambiguous.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Unigone.Asn1RT.Type;

namespace Unigone.Asn1RT
{
    public interface IEncoder
    {
        void Encode(Asn1Type value);
        byte[] Data { get; }
    }

    public interface IDecoder
    {
        void Decode(byte[] data, Asn1Type target);
    }

    /// <summary>Encodes with the DER subset of BER.</summary>
    public class BerEncoder : IEncoder
    {
        public byte[] Data { get; private set; }

        public void Encode(Asn1Type value)
        {
            AsnWriter w = new AsnWriter(AsnEncodingRules.DER);
            value.Write(w, null);
            Data = w.Encode();
        }
    }

    public class BerDecoder : IDecoder
    {
        public void Decode(byte[] data, Asn1Type target)
        {
            target.ResetType();
            target.Read(new AsnReader(data, AsnEncodingRules.BER), null);
        }
    }
}

namespace Unigone.Asn1RT.Type
{
    /// <summary>Marks a field (SEQUENCE) or alternative (CHOICE) accessor; the number is its context tag.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TagAttribute : Attribute
    {
        public readonly int Number;
        public TagAttribute(int number) { Number = number; }
    }

    public abstract class Asn1Type
    {
        /// <summary>Clears the value (a SEQUENCE loses its fields, a CHOICE its selection).</summary>
        public abstract void ResetType();

        /// <summary>Deep-copies another value of the same (or a base/derived) type into this one.</summary>
        public abstract void SetValue(Asn1Type other);

        public virtual string PrintableValue
        {
            get { StringWriter sw = new StringWriter(); Print(sw, GetType().Name, ""); return sw.ToString().TrimEnd(); }
        }

        public override string ToString() { return PrintableValue; }

        internal static Asn1Type Create(System.Type t) { return (Asn1Type)Activator.CreateInstance(t); }

        internal Asn1Type Clone() { Asn1Type c = Create(GetType()); c.SetValue(this); return c; }

        /// <summary>A CHOICE or open type: no tag of its own, so a field of this type is tagged EXPLICIT.</summary>
        internal virtual bool Untagged { get { return false; } }

        /// <summary>A CHOICE with nothing selected or an empty open type: not encoded as a field.</summary>
        internal virtual bool IsEmpty { get { return false; } }

        internal abstract void Write(AsnWriter w, Asn1Tag? tag);
        internal abstract void Read(AsnReader r, Asn1Tag? tag);

        internal virtual void Print(TextWriter w, string name, string indent)
        {
            w.WriteLine(indent + name + " = " + PrintableValue);
        }

        protected T Copy<T>(Asn1Type other) where T : Asn1Type
        {
            T o = other as T;
            if (o == null) throw new InvalidCastException("cannot copy " + (other == null ? "null" : other.GetType().Name) + " into " + GetType().Name);
            return o;
        }
    }

    public class Asn1IntegerType : Asn1Type
    {
        public long IntValue { get; set; }
        public void SetValue(long value) { IntValue = value; }
        public override void SetValue(Asn1Type other) { IntValue = Copy<Asn1IntegerType>(other).IntValue; }
        public override void ResetType() { IntValue = 0; }
        public override string PrintableValue { get { return IntValue.ToString(); } }
        internal override void Write(AsnWriter w, Asn1Tag? tag) { w.WriteInteger(IntValue, tag); }
        internal override void Read(AsnReader r, Asn1Tag? tag)
        {
            long v;
            if (!r.TryReadInt64(out v, tag)) throw new AsnContentException("INTEGER out of range");
            IntValue = v;
        }
    }

    public class Asn1EnumeratedType : Asn1Type
    {
        private enum Raw { }
        public int IntValue { get; set; }
        public void SetValue(int value) { IntValue = value; }
        public override void SetValue(Asn1Type other) { IntValue = Copy<Asn1EnumeratedType>(other).IntValue; }
        public override void ResetType() { IntValue = 0; }
        public override string PrintableValue { get { return IntValue.ToString(); } }
        internal override void Write(AsnWriter w, Asn1Tag? tag) { w.WriteEnumeratedValue((Raw)IntValue, tag); }
        internal override void Read(AsnReader r, Asn1Tag? tag) { IntValue = (int)r.ReadEnumeratedValue<Raw>(tag); }
    }

    public class Asn1OctetStringType : Asn1Type
    {
        private byte[] value = Array.Empty<byte>();
        public byte[] ByteArrayValue { get { return value; } set { this.value = value ?? Array.Empty<byte>(); } }
        /// <summary>The octets as a string, one char per octet (Latin-1).</summary>
        public string BinaryStringValue { get { return Encoding.Latin1.GetString(value); } set { ByteArrayValue = Encoding.Latin1.GetBytes(value ?? ""); } }
        public void SetValue(byte[] value) { ByteArrayValue = value == null ? null : (byte[])value.Clone(); }
        public override void SetValue(Asn1Type other) { SetValue(Copy<Asn1OctetStringType>(other).value); }
        public override void ResetType() { value = Array.Empty<byte>(); }
        /// <summary>"text" when every octet is printable ASCII, else 'hex'H.</summary>
        public override string PrintableValue
        {
            get
            {
                if (value.Length > 0 && value.All(b => b >= 0x20 && b < 0x7f)) return "\"" + Encoding.ASCII.GetString(value) + "\"";
                return "'" + Convert.ToHexString(value) + "'H";
            }
        }
        internal override void Write(AsnWriter w, Asn1Tag? tag) { w.WriteOctetString(value, tag); }
        internal override void Read(AsnReader r, Asn1Tag? tag) { value = r.ReadOctetString(tag); }
    }

    public class Asn1BitStringType : Asn1Type
    {
        private byte[] bytes = Array.Empty<byte>();
        private int unused;
        public byte[] ByteArrayValue { get { return bytes; } }
        public int UnusedBits { get { return unused; } }
        public int Length { get { return bytes.Length * 8 - unused; } }
        public bool GetBit(int i) { return i < Length && (bytes[i / 8] & (0x80 >> (i % 8))) != 0; }

        /// <summary>Named bits: bit i of the value is bit i of the string (trailing zero bits dropped).</summary>
        public void SetValue(long bits)
        {
            int high = 63;
            while (high >= 0 && ((bits >> high) & 1) == 0) high--;
            bytes = new byte[high < 0 ? 0 : high / 8 + 1];
            for (int i = 0; i <= high; i++) if (((bits >> i) & 1) != 0) bytes[i / 8] |= (byte)(0x80 >> (i % 8));
            unused = high < 0 ? 0 : 7 - high % 8;
        }
        public override void SetValue(Asn1Type other)
        {
            Asn1BitStringType o = Copy<Asn1BitStringType>(other);
            bytes = (byte[])o.bytes.Clone();
            unused = o.unused;
        }
        public override void ResetType() { bytes = Array.Empty<byte>(); unused = 0; }
        public override string PrintableValue
        {
            get { return "'" + string.Concat(Enumerable.Range(0, Length).Select(i => GetBit(i) ? '1' : '0')) + "'B"; }
        }
        internal override void Write(AsnWriter w, Asn1Tag? tag) { w.WriteBitString(bytes, unused, tag); }
        internal override void Read(AsnReader r, Asn1Tag? tag) { bytes = r.ReadBitString(out unused, tag); }
    }

    /// <summary>Base of SEQUENCE and CHOICE: one slot per [Tag(n)] accessor, null when absent.</summary>
    public abstract class Asn1ConstructedType : Asn1Type
    {
        internal sealed class Field
        {
            public int Tag;
            public string Name;
            public System.Type Type;
        }

        internal sealed class Layout
        {
            public Field[] Fields;  // by tag order
            public Field[] ByTag;   // index = tag number
        }

        private static readonly ConcurrentDictionary<System.Type, Layout> layouts = new ConcurrentDictionary<System.Type, Layout>();

        private static Layout Build(System.Type t)
        {
            Field[] fields = t.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Select(m => new { m, a = m.GetCustomAttribute<TagAttribute>() })
                .Where(x => x.a != null)
                .Select(x => new Field { Tag = x.a.Number, Name = x.m.Name, Type = x.m.ReturnType })
                .OrderBy(f => f.Tag).ToArray();
            Field[] byTag = new Field[fields.Length == 0 ? 0 : fields[fields.Length - 1].Tag + 1];
            foreach (Field f in fields) byTag[f.Tag] = f;
            return new Layout { Fields = fields, ByTag = byTag };
        }

        internal readonly Layout layout;
        internal readonly Asn1Type[] slots;

        protected Asn1ConstructedType()
        {
            layout = layouts.GetOrAdd(GetType(), Build);
            slots = new Asn1Type[layout.ByTag.Length];
        }

        /// <summary>Get-or-create the field/alternative with this tag (for a CHOICE, this selects it).</summary>
        protected T Get<T>(int tag) where T : Asn1Type, new()
        {
            T v = slots[tag] as T;
            if (v == null) Put(tag, v = new T());
            return v;
        }

        /// <summary>The field/alternative with this tag, or null when absent / not selected.</summary>
        protected T Opt<T>(int tag) where T : Asn1Type { return slots[tag] as T; }

        protected bool Has(int tag) { return slots[tag] != null; }

        // Plain values of primitive fields (0 / null when absent).
        protected long IntOf(int tag) { return (slots[tag] as Asn1IntegerType)?.IntValue ?? 0; }
        protected int EnumOf(int tag) { return (slots[tag] as Asn1EnumeratedType)?.IntValue ?? 0; }
        protected byte[] BytesOf(int tag) { return (slots[tag] as Asn1OctetStringType)?.ByteArrayValue; }

        internal virtual void Put(int tag, Asn1Type value) { slots[tag] = value; }

        public override void ResetType() { Array.Clear(slots, 0, slots.Length); }

        public override void SetValue(Asn1Type other)
        {
            if (ReferenceEquals(other, this)) return;
            Asn1ConstructedType o = Copy<Asn1ConstructedType>(other);
            if (!GetType().IsInstanceOfType(o) && !o.GetType().IsInstanceOfType(this))
                throw new InvalidCastException("cannot copy " + o.GetType().Name + " into " + GetType().Name);
            ResetType();
            foreach (Field f in layout.Fields)
            {
                if (f.Tag >= o.slots.Length || o.slots[f.Tag] == null) continue;
                Asn1Type v = Create(f.Type);
                v.SetValue(o.slots[f.Tag]);
                slots[f.Tag] = v;
            }
        }

        internal static void WriteField(AsnWriter w, int tag, Asn1Type v)
        {
            Asn1Tag t = new Asn1Tag(TagClass.ContextSpecific, tag);
            if (!v.Untagged) { v.Write(w, t); return; }
            w.PushSequence(t);
            v.Write(w, null);
            w.PopSequence(t);
        }

        /// <summary>Reads the next field, found by its context tag; unknown tags are skipped.</summary>
        internal void ReadField(AsnReader r)
        {
            Asn1Tag t = r.PeekTag();
            Field f = t.TagClass == TagClass.ContextSpecific && t.TagValue < layout.ByTag.Length ? layout.ByTag[t.TagValue] : null;
            if (f == null) { r.ReadEncodedValue(); return; }
            Asn1Type v = Create(f.Type);
            if (v.Untagged)
            {
                AsnReader inner = r.ReadSequence(t);
                v.Read(inner, null);
                inner.ThrowIfNotEmpty();
            }
            else v.Read(r, t);
            Put(f.Tag, v);
        }

        internal override void Print(TextWriter w, string name, string indent)
        {
            Field[] present = layout.Fields.Where(f => slots[f.Tag] != null && !slots[f.Tag].IsEmpty).ToArray();
            w.WriteLine(indent + name + (present.Length == 0 ? " {}" : ""));
            foreach (Field f in present) slots[f.Tag].Print(w, f.Name, indent + "  ");
        }
    }

    public abstract class Asn1SequenceType : Asn1ConstructedType
    {
        internal override void Write(AsnWriter w, Asn1Tag? tag)
        {
            w.PushSequence(tag);
            foreach (Field f in layout.Fields)
                if (slots[f.Tag] != null && !slots[f.Tag].IsEmpty) WriteField(w, f.Tag, slots[f.Tag]);
            w.PopSequence(tag);
        }

        internal override void Read(AsnReader r, Asn1Tag? tag)
        {
            AsnReader s = r.ReadSequence(tag);
            while (s.HasData) ReadField(s);
            OnDecoded();
        }

        /// <summary>Called once the fields are decoded (e.g. to type an open-type field).</summary>
        protected internal virtual void OnDecoded() { }
    }

    public abstract class Asn1ChoiceType : Asn1ConstructedType
    {
        /// <summary>True when the alternative with this tag is the selected one.</summary>
        protected bool Is(int tag) { return slots[tag] != null; }

        internal override bool Untagged { get { return true; } }
        internal override bool IsEmpty { get { return slots.All(s => s == null); } }

        internal override void Put(int tag, Asn1Type value)
        {
            Array.Clear(slots, 0, slots.Length);
            slots[tag] = value;
        }

        internal override void Write(AsnWriter w, Asn1Tag? tag)
        {
            int i = Array.FindIndex(slots, s => s != null);
            if (i < 0) throw new InvalidOperationException("CHOICE " + GetType().Name + ": no alternative selected");
            WriteField(w, i, slots[i]);
        }

        internal override void Read(AsnReader r, Asn1Tag? tag) { ReadField(r); }
    }

    /// <summary>SEQUENCE OF: untyped part (storage, encoding, printing).</summary>
    public abstract class Asn1SequenceOfType : Asn1Type
    {
        internal readonly List<Asn1Type> items = new List<Asn1Type>();
        internal abstract Asn1Type NewItem();

        public int Count { get { return items.Count; } }

        public override void ResetType() { items.Clear(); }

        public override void SetValue(Asn1Type other)
        {
            if (ReferenceEquals(other, this)) return;
            Asn1SequenceOfType o = Copy<Asn1SequenceOfType>(other);
            items.Clear();
            foreach (Asn1Type e in o.items) { Asn1Type n = NewItem(); n.SetValue(e); items.Add(n); }
        }

        internal override void Write(AsnWriter w, Asn1Tag? tag)
        {
            w.PushSequence(tag);
            foreach (Asn1Type e in items) e.Write(w, null);
            w.PopSequence(tag);
        }

        internal override void Read(AsnReader r, Asn1Tag? tag)
        {
            AsnReader s = r.ReadSequence(tag);
            while (s.HasData) { Asn1Type e = NewItem(); e.Read(s, null); items.Add(e); }
        }

        internal override void Print(TextWriter w, string name, string indent)
        {
            w.WriteLine(indent + name + (items.Count == 0 ? " {}" : ""));
            for (int i = 0; i < items.Count; i++) items[i].Print(w, "[" + i + "]", indent + "  ");
        }
    }

    /// <summary>SEQUENCE OF T; NewElement() makes an E (the generated nested _element_ class, E : T).</summary>
    public abstract class Asn1SequenceOfType<T, E> : Asn1SequenceOfType where T : Asn1Type where E : T, new()
    {
        public E NewElement() { return new E(); }
        public void Add(T element) { if (element != null) items.Add(element); }
        public T Get(int index) { return (T)items[index]; }
        internal override Asn1Type NewItem() { return new E(); }
    }

    /// <summary>Open type (ANY): holds a typed value; after decoding it holds the raw TLV until the
    /// owner names the type (see Asn1SequenceType.OnDecoded).</summary>
    public class Asn1OpenType : Asn1Type
    {
        private Asn1Type value;
        private byte[] encoded;

        /// <summary>Another open type is deep-copied; any other value is held as the typed value.</summary>
        public override void SetValue(Asn1Type other)
        {
            Asn1OpenType o = other as Asn1OpenType;
            if (ReferenceEquals(o, this)) return;
            if (o == null) { value = other; encoded = null; return; }
            value = o.value?.Clone();
            encoded = o.encoded;
        }

        public Asn1Type GetTypeValue() { return value; }

        /// <summary>Decodes the raw value received as the given type.</summary>
        internal void Decode(System.Type type)
        {
            if (encoded == null) return;
            Asn1Type v = Create(type);
            v.Read(new AsnReader(encoded, AsnEncodingRules.BER), null);
            value = v;
            encoded = null;
        }

        public override void ResetType() { value = null; encoded = null; }
        internal override bool Untagged { get { return true; } }
        internal override bool IsEmpty { get { return value == null && encoded == null; } }

        public override string PrintableValue
        {
            get { return value != null ? value.PrintableValue : encoded != null ? "'" + Convert.ToHexString(encoded) + "'H" : "{}"; }
        }

        internal override void Write(AsnWriter w, Asn1Tag? tag)
        {
            if (value != null) value.Write(w, null);
            else if (encoded != null) w.WriteEncodedValue(encoded);
            else throw new InvalidOperationException("open type without a value");
        }

        internal override void Read(AsnReader r, Asn1Tag? tag) { encoded = r.ReadEncodedValue().ToArray(); value = null; }

        internal override void Print(TextWriter w, string name, string indent)
        {
            if (value != null) value.Print(w, name + " (" + value.GetType().Name + ")", indent);
            else base.Print(w, name, indent);
        }
    }
}

namespace Unigone.Asn1RT.IO
{
    public abstract class Asn1PrintWriter
    {
        protected readonly TextWriter Writer;
        protected Asn1PrintWriter(TextWriter writer) { Writer = writer; }
        /// <summary>Writes the value as an indented tree of field names and values.</summary>
        public abstract void WriteLine(Asn1Type value);
    }

    public class DefaultAsn1PrintWriter : Asn1PrintWriter
    {
        public DefaultAsn1PrintWriter(TextWriter writer) : base(writer) { }

        public override void WriteLine(Asn1Type value)
        {
            if (value == null) Writer.WriteLine("null");
            else value.Print(Writer, value.GetType().Name, "");
            Writer.Flush();
        }
    }
}
