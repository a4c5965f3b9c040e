/*
 * Login input built from a Panel that paints a white rounded background and hosts a borderless
 * TextBox. Placeholder text is shown in dark grey while the user has typed nothing.
 * userEnteredText is updated on every TextChanged that suppressTextChange does not flag. The enter
 * and leave handlers use it to clear or restore the placeholder and, in password mode, to turn
 * masking on when the box is entered empty and off when it is left empty. Clicking the panel
 * focuses it, which forwards focus to the inner box, and Enter in the box raises EnterPressed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ClientSupport;

namespace DUC40
{
	public class CutomLoginTextbox : Panel
	{
		/// <summary>
		/// OnLayout matches this with a 10-pixel right margin by subtracting 20 from the width.
		/// </summary>
		private const int TextLeftMargin = 10;
		private TextBox textBox;
		private bool isPassword;
		private bool userEnteredText;
		/// <summary>
		/// Set around programmatic text changes so that the placeholder is not counted as user
		/// input.
		/// </summary>
		private bool suppressTextChange;
		private Font textFont = new Font("Tahoma", 9.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
		private string emptyText = "Username";

		/// <summary>
		/// Callers need this to tell real input from the placeholder, because Text returns the
		/// placeholder when nothing was typed.
		/// </summary>
		public bool UserEnteredText
		{
			get
			{
				return userEnteredText;
			}
		}

		public bool IsPassword
		{
			get
			{
				return isPassword;
			}
			set
			{
				// Read only in the enter and leave handlers, so a change takes effect at the next
				// focus change.
				isPassword = value;
			}
		}

		public string EmptyText
		{
			get
			{
				return emptyText;
			}
			set
			{
				// Writing the placeholder overwrites whatever is in the box and leaves
				// userEnteredText unchanged.
				suppressTextChange = true;
				emptyText = value;
				Text = emptyText;
				suppressTextChange = false;
			}
		}

		public override string Text
		{
			get
			{
				// Falls back to the base text until textBox has been assigned in the constructor.
				if (textBox != null)
				{
					return textBox.Text;
				}
				return base.Text;
			}
			set
			{
				if (textBox != null)
				{
					textBox.Text = value;
				}
				base.Text = value;
			}
		}

		public event EventHandler EnterPressed;

		public CutomLoginTextbox()
		{
			SetStyle(ControlStyles.UserPaint, true);
			SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
			SetStyle(ControlStyles.Selectable, true);
			SetStyle(ControlStyles.StandardClick, true);
			SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			SetStyle(ControlStyles.SupportsTransparentBackColor, true);
			TabStop = true;
			BackColor = Color.Transparent;
			Cursor = Cursors.IBeam;
			textBox = new TextBox();
			textBox.Anchor = AnchorStyles.Top | AnchorStyles.Left;
			textBox.Font = new Font("Tahoma", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
			textBox.ForeColor = Color.DarkGray;
			textBox.Location = new Point(TextLeftMargin, 0);
			textBox.Name = "tb";
			textBox.Size = new Size(250, 22);
			textBox.TabIndex = 1;
			textBox.Text = emptyText;
			textBox.BackColor = Color.White;
			textBox.BorderStyle = BorderStyle.None;
			textBox.Enter += new EventHandler(OnTextBoxEnter);
			textBox.Leave += new EventHandler(OnTextBoxLeave);
			textBox.KeyDown += new KeyEventHandler(OnTextBoxKeyDown);
			textBox.TextChanged += new EventHandler(OnTextBoxTextChanged);
			Controls.Add(textBox);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			Focus();
			base.OnMouseDown(e);
		}

		protected override void OnEnter(EventArgs e)
		{
			try
			{
				if (textBox != null)
				{
					textBox.Focus();
				}
			}
			catch (Exception e2)
			{
				Logger.LogException(e2);
			}
			base.OnEnter(e);
		}

		protected override void OnLayout(LayoutEventArgs levent)
		{
			try
			{
				if (textBox != null)
				{
					// Width minus 20 leaves 10 pixels on each side. Top centres the box
					// vertically, so a 30-pixel panel with a 16-pixel box puts it at 7.
					textBox.Width = Width - 20;
					textBox.Top = (Height - textBox.Height) / 2;
				}
			}
			catch (Exception e)
			{
				Logger.LogException(e);
			}
			base.OnLayout(levent);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Rectangle bounds = base.ClientRectangle;
			// The transparent pen gives the white fill no visible border but still insets it by
			// one pixel.
			Pen drawPen = new Pen(Color.Transparent, 1f);
			try
			{
				e.Graphics.CompositingMode = CompositingMode.SourceOver;
				e.Graphics.CompositingQuality = CompositingQuality.HighQuality;
				e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
				e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
				ControlCommon.DrawRoundedRectangle(e.Graphics, bounds, 5, drawPen, Color.White);
			}
			catch (Exception e2)
			{
				Logger.LogException(e2);
			}
			drawPen.Dispose();
			base.OnPaint(e);
		}

		private void OnTextBoxTextChanged(object sender, EventArgs e)
		{
			try
			{
				if (!suppressTextChange)
				{
					// Deleting everything resets the flag, so leaving the box afterwards brings
					// the placeholder back.
					userEnteredText = textBox.TextLength > 0;
					textBox.ForeColor = Color.Black;
				}
			}
			catch (Exception ex)
			{
				Logger.LogException(ex);
			}
		}

		private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				if (e.KeyCode == Keys.Return && EnterPressed != null)
				{
					EnterPressed(this, EventArgs.Empty);
				}
			}
			catch (Exception ex)
			{
				Logger.LogException(ex);
			}
		}

		private void OnTextBoxLeave(object sender, EventArgs e)
		{
			try
			{
				if (!userEnteredText)
				{
					suppressTextChange = true;
					// Suppressed so that restoring the placeholder leaves userEnteredText false.
					textBox.Text = emptyText;
					textBox.ForeColor = Color.DarkGray;
					suppressTextChange = false;
					if (isPassword)
					{
						// Unmasks the box so that the placeholder is readable in password mode.
						textBox.PasswordChar = '\0';
					}
				}
			}
			catch (Exception ex)
			{
				Logger.LogException(ex);
			}
		}

		private void OnTextBoxEnter(object sender, EventArgs e)
		{
			try
			{
				textBox.ForeColor = Color.Black;
				if (!userEnteredText)
				{
					// This clear is not suppressed, so TextChanged runs and sets userEnteredText
					// to false for the empty box.
					textBox.Text = "";
					if (isPassword)
					{
						textBox.PasswordChar = '●';
					}
				}
			}
			catch (Exception ex)
			{
				Logger.LogException(ex);
			}
		}
	}
}
