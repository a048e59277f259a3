/*
 * Lays out text fields on a grid of YCount rows and XCount cells and renders them into an
 * off-screen bitmap. Each row keeps its fields in a sorted list, which Add and Clear change under
 * a lock on Screen. Update redraws every row into SnapshotAlt under that lock, then copies the
 * result into Snapshot under a lock on Snapshot, and Paint draws only Snapshot, so changes appear
 * on screen after the next Update. The screen also enumerates its own fields row by row.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;

namespace PDTClient {
	public class PDTField {
		public int X;
		public int Y;
		/// <summary>
		/// Width in grid cells; zero or less lets the field stretch right up to the next field on
		/// its row or the screen edge.
		/// </summary>
		public int Length;
		public string Text;
		public StringAlignment Alignment;
		/// <summary>
		/// Index of the first character drawn; Clipped is set by Update when the drawn text is
		/// wider than its area.
		/// </summary>
		public int Offset;
		public bool Clipped;
		public Font Font;
		public Brush ForeColor;
		public Brush BackColor;
		public Pen UnderlineColor;

		public PDTField(
			int X,
			int Y,
			int Length,
			string Text,
			StringAlignment Alignment,
			Font Font,
			Brush ForeColor,
			Brush BackColor,
			Pen UnderlineColor
		) {
			this.X = X;
			this.Y = Y;
			this.Length = Length;
			this.Text = Text;
			this.Alignment = Alignment;
			this.Offset = 0;
			this.Clipped = false;
			this.Font = Font;
			this.ForeColor = ForeColor;
			this.BackColor = BackColor;
			this.UnderlineColor = UnderlineColor;
		}
	}

	public class PDTScreen : IEnumerable, IEnumerator {
		private Bitmap Snapshot;
		private Bitmap SnapshotAlt;
		private Brush BackColor;
		private int Width;
		private int Height;
		private int XCount;
		private int YCount;
		private int dX;
		private int dY;
		private int Top;
		private int Bottom;
		private SortedList<int, PDTField>[] Screen;
		private int iField;
		private List<PDTField> Fields;

		public PDTScreen(int Width, int Height, int XCount, int YCount, Brush BackColor) {
			this.Width = Width;
			this.Height = Height;
			this.XCount = XCount;
			this.YCount = YCount;
			this.dX = Width / XCount;
			this.dY = Height / YCount;
			// Centres the leftover pixels vertically: Height 100 and YCount 8 give dY 12, Top 3
			// and Bottom 99.
			this.Top = (Height - this.dY * this.YCount) / 2 + 1;
			this.Bottom = this.Top + this.dY * this.YCount;
			this.Screen = new SortedList<int, PDTField>[YCount];
			for(int i = 0; i < YCount; i++)this.Screen[i] = new SortedList<int, PDTField>(3);
			this.iField = -1;
			this.Fields = new List<PDTField>(2 * YCount);
			this.BackColor = BackColor;
			this.Snapshot = new Bitmap(Width, Height);
			this.SnapshotAlt = new Bitmap(Width, Height);
			this.Update();
		}

		public void Clear() {
			lock(this.Screen)for(int i = 0; i < this.YCount; i++)
				this.Screen[i].Clear();
		}

		public void Add(PDTField Field) {
			this.Add(Field, false);
		}

		public void Add(PDTField Field, bool OccupyLine) {
			// Near-aligned text padded with a space at both ends is treated as centred, so " Menu
			// " becomes "Menu" drawn centred.
			if(Field.Text.Length > 0 && Field.Alignment == StringAlignment.Near && Field.Text[0] == ' ' && Field.Text[Field.Text.Length - 1] == ' ') {
				Field.Text = Field.Text.Trim();
				Field.Alignment = StringAlignment.Center;
			}
			// Rows at or past YCount are ignored.
			lock(this.Screen) if(Field.Y < this.Screen.Length) {
				if(OccupyLine)this.Screen[Field.Y].Clear();
				// Keys are negated X, so ascending order visits fields right to left; a field at
				// the same column replaces the old one.
				if(this.Screen[Field.Y].ContainsKey(-Field.X)) {
					this.Screen[Field.Y][-Field.X] = Field;
				}
				else {
					this.Screen[Field.Y].Add(-Field.X, Field);
				}
			}
		}

		public void Update() {
			Rectangle Area;
			SizeF FieldSize;
			StringFormat FieldFormat;
				lock(this.Screen)using(Graphics Screenshot = Graphics.FromImage(this.SnapshotAlt)) {
					Screenshot.FillRectangle(this.BackColor, 0, 0, this.Width, this.Height);
					for(int i = 0; i < this.YCount; i++) {
						// Left edge of the field drawn just before, on the right, minus one; a
						// field without a length stretches up to it.
						int RightLimit = this.Width - 1;
						foreach(KeyValuePair<int, PDTField> FieldPair in this.Screen[i]) {
							PDTField Field = FieldPair.Value;
							Area = new Rectangle(Field.X * this.dX, this.Top + Field.Y * this.dY, RightLimit - Field.X * this.dX + 1, this.dY);
							if(Field.Length > 0) {
								Area.Width = this.dX * Field.Length;
								// A fixed-length field that is alone on its row is centred
								// horizontally.
								if(this.Screen[i].Count == 1)Area.X = (this.Width - Area.Width) / 2;
							}
							if(Field.BackColor != null) {
								Rectangle BackArea = Area;
								// Without an underline, the top row's background also fills the
								// margin above Top and the last row's fills down to Height.
								if(i == 0 && Field.UnderlineColor == null) {
									BackArea.Y = 0;
									BackArea.Height += this.Top;
								}
								else if(i == this.YCount - 1 && Field.UnderlineColor == null) {
									BackArea.Height += this.Height - this.Bottom;
								}
								Screenshot.FillRectangle(Field.BackColor, BackArea);
							}
							// Keeps the underline on Area.Bottom inside the row.
							Area.Height--;
							FieldSize = Screenshot.MeasureString(Field.Text.Substring(Field.Offset), Field.Font);
							Field.Clipped = FieldSize.Width > Area.Width;
							FieldFormat = new StringFormat(StringFormatFlags.NoWrap);
							FieldFormat.LineAlignment = StringAlignment.Center;
							// Scrolled or clipped text is left-aligned so its drawn start stays
							// visible.
							if(Field.Offset > 0 || Field.Clipped) {
								FieldFormat.Alignment = StringAlignment.Near;
							}
							else {
								FieldFormat.Alignment = Field.Alignment;
							}
							if(Field.Text.Length > 0 && Field.ForeColor != null) {
								Screenshot.DrawString(Field.Text.Substring(Field.Offset), Field.Font, Field.ForeColor, Area, FieldFormat);
							}
							FieldFormat.Dispose();
							if(Field.UnderlineColor != null) {
								Screenshot.DrawLine(Field.UnderlineColor, Area.Left, Area.Bottom, Area.Right, Area.Bottom);
							}
							RightLimit = Area.Left - 1;
						}
					}
				}
			lock(this.Snapshot)using(Graphics Screenshot = Graphics.FromImage(this.Snapshot)) {
				Screenshot.DrawImage(this.SnapshotAlt, 0, 0);
			}
		}
		public void Paint(Graphics Graphics) {
			lock(this.Snapshot) {
				Graphics.DrawImage(this.Snapshot, 0, 0);
			}
		}
		public void Dispose() {
			this.Snapshot.Dispose();
			this.SnapshotAlt.Dispose();
		}

		public System.Collections.IEnumerator GetEnumerator() {
			return this;
		}
		public bool MoveNext() {
			// The first call gathers all fields row by row; reaching the end resets, so the next
			// foreach starts afresh.
			if(this.iField == -1) {
				for(int i = 0; i < this.YCount; i++)foreach(KeyValuePair<int, PDTField> Field in this.Screen[i])
					this.Fields.Add(Field.Value);
			}
			bool Ret = true;
			if(++this.iField == this.Fields.Count) {
				Ret = false;
				this.Reset();
			}
			return Ret;
		}
		public void Reset() {
			this.iField = -1;
			this.Fields.Clear();
		}
		public object Current {
			get {
				// Null before the first MoveNext or after the end.
				if(this.iField == -1)
					return null;
				else return this.Fields[this.iField];
			}
		}
	}
}
