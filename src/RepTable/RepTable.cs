/*
 * Element is a base for printable items placed either by an owning Table.Cell, whose rectangle
 * gives Top and Left, or by their own Location. Style turns strings such as
 * "fontSize:12;align:center" into a key/value dictionary. On every read it derives font, colors
 * and string alignment from that dictionary, using defaults for absent keys.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace RepTable
{
    public abstract class Element
    {
        /// <summary>
        /// The owning cell. When it is set, Top and Left come from its rectangle and Location is
        /// ignored.
        /// </summary>
        protected Table.Cell parent_ = null;
        public abstract bool Print(Graphics g, ref RectangleF rf);

        public Table.Cell Parent
        {
            get
            {
                return parent_;
            }
            set
            {
                parent_ = value;
            }
        }
        public Style Style
        {
            get
            {
                return style_;
            }
        }
        protected Style style_ = new Style();
        private PointF location_ = new PointF(0, 0);
        public Element(string style)
        {
            style_.ApplyStyle(style);
        }

        public Element()
        {
        }

        public PointF Location
        {
            get
            {
                return location_;
            }
            set
            {
                location_ = value;
            }
        }
        public float Top
        {
            get
            {
                float t = 0;
                if(parent_ != null)
                {
                    t = parent_.Rectangle.Top;
                }
                else
                {
                    t = location_.Y;
                }
                return t;
            }
        }
        public float Left
        {
            get
            {
                float l = 0;
                if(parent_ != null)
                {
                    l = parent_.Rectangle.Left;
                }
                else
                {
                    l = location_.X;
                }
                return l;
            }
        }

    }
    public class Style
    {
        /// <summary>
        /// Set only by ApplyStyle("-"). The copy constructor and ApplyStyle(Style) copy only
        /// values, so a copied style loses this flag.
        /// </summary>
        bool sep_ = false;
        /// <summary>
        /// Builds a new StringFormat on every read; a missing or unknown align value leaves the
        /// default near alignment.
        /// </summary>
        public StringFormat Format
        {
            get
            {
                StringFormat f = new StringFormat();
                if (values_.ContainsKey("align"))
                {
                    switch (values_["align"])
                    {
                        case "center":
                            f.Alignment = StringAlignment.Center;
                            break;
                        case "far":
                        case "right":
                            f.Alignment = StringAlignment.Far;
                            break;
                        case "near":
                        case "left":
                            f.Alignment = StringAlignment.Near;
                            break;
                    }
                }

                return f;
            }
        }

        private Dictionary<string, string> values_ = new Dictionary<string, string>();

        public Style()
        {
        }

        public Style(string style)
        {
            ApplyStyle(style);
        }

        public Style(Style style)
        {
            ApplyStyle(style);
        }

        public bool Separator
        {
            get
            {
                return sep_;
            }
        }

        /// <summary>
        /// Parses "key:value" pairs separated by ';'. A key already present keeps its value, so the
        /// first setting wins: "align:left;align:center" stays left. An entry without ':' throws
        /// IndexOutOfRangeException, and any text after a second ':' is dropped.
        /// </summary>
        public void ApplyStyle(string style)
        {
            if(style == "-")
            {
                sep_ = true;
                return;
            }
            style = style == null ? "" : style.Trim();
            if (style != null && style.Length > 0)
            {
                foreach (string kv in style.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kvs = kv.Trim().Split(new char[] { ':' });
                    if (!values_.ContainsKey(kvs[0])) values_[kvs[0]] = kvs[1];
                }
            }
        }

        /// <summary>
        /// Copies only the keys this style lacks, so the style applied first takes precedence over
        /// later ones.
        /// </summary>
        public void ApplyStyle(Style style)
        {
            foreach (string k in style.values_.Keys)
            {
                if(!values_.ContainsKey(k)) values_[k] = style.values_[k];
            }
        }

        /// <summary>
        /// Reads a comma list, so "bold,italic" gives Bold | Italic and other words are ignored.
        /// The value is lowercased, but the key itself must match exactly.
        /// </summary>
        public FontStyle FontStyle
        {
            get
            {
                FontStyle fs = FontStyle.Regular;
                if (values_.ContainsKey("fontStyle"))
                {
                    string[] styles = values_["fontStyle"].ToLower().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string fsc in styles)
                    {
                        switch (fsc)
                        {
                            case "bold":
                                fs |= FontStyle.Bold;
                                break;
                            case "italic":
                                fs |= FontStyle.Italic;
                                break;
                        }
                    }
                }
                return fs;
            }
        }

        public string FontFamilyName
        {
            get
            {
                string ff = "Tahoma";
                if (values_.ContainsKey("fontFamily")) ff = values_["fontFamily"];
                return ff;
            }
        }

        public float FontSize
        {
            get
            {
                float fontSize = 10;
                if (values_.ContainsKey("fontSize")) fontSize = Convert.ToSingle(values_["fontSize"], CultureInfo.InvariantCulture);
                return fontSize;
            }
        }

        /// <summary>
        /// Defaults to white; otherwise the stored name is resolved with Color.FromName.
        /// </summary>
        public Color CellBackColor
        {
            get
            {
                Color c = Color.White;
                if (values_.ContainsKey("cellBackColor")) c = Color.FromName(values_["cellBackColor"]);
                return c;
            }
        }
        public Color CellForeColor
        {
            get
            {
                Color c = Color.Black;
                if (values_.ContainsKey("fontColor")) c = Color.FromName(values_["fontColor"]);
                return c;
            }
        }
        /// <summary>
        /// Creates a new Font on each read; the caller owns it and must dispose it.
        /// </summary>
        public Font Font
        {
            get
            {
                return new Font(FontFamilyName, FontSize, FontStyle);
            }
        }
    }
}
