using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Dorneno.DornenoApp;

namespace DuplicateZtcBooks
{
	/// <summary>
	/// The window of the program: it opens the App on the database of the config file, lists the
	/// ZTC books that share a name (one row per name: the book kept and the books to remove) and,
	/// on its button, removes the duplicates and lists again.
	/// </summary>
	public class DeDuplicateZtcBooks : Form
	{
		private App m_App;
		private ZtcBookDuplicates m_Duplicates;
		private readonly DataGridView m_gridBooks = new DataGridView
		{
			Dock = DockStyle.Fill,
			ReadOnly = true,
			AllowUserToAddRows = false,
			AllowUserToDeleteRows = false,
			AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells,
			RowHeadersVisible = false
		};
		private readonly Label m_lblStatus = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
		private readonly Button m_btnRemove = new Button { Text = "Remove duplicates", Dock = DockStyle.Right, Width = 140, Enabled = false };

		public DeDuplicateZtcBooks()
		{
			Text = "Duplicate ZTC books";
			ClientSize = new Size(900, 360);
			Panel pnlBottom = new Panel { Dock = DockStyle.Bottom, Height = 36, Padding = new Padding(6) };
			pnlBottom.Controls.Add(m_lblStatus);
			pnlBottom.Controls.Add(m_btnRemove);
			Controls.Add(m_gridBooks);
			Controls.Add(pnlBottom);
			m_btnRemove.Click += (sender, e) => RemoveDuplicates();
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			m_App = new App("DuplicateZtcBooks");
			if (!m_App.Init())
			{
				m_lblStatus.Text = "No database connection (see the CONNECTSTRING setting and the trace file)";
				return;
			}
			m_Duplicates = new ZtcBookDuplicates(m_App, m_App.Config.ZtcRootBookKey);
			try
			{
				FindDuplicates();
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
				m_lblStatus.Text = "Reading the ZTC books failed: " + ex.Message;
			}
		}

		/// <summary>Lists the duplicated names and enables the button when there are any.</summary>
		private void FindDuplicates()
		{
			m_gridBooks.DataSource = m_Duplicates.Find();
			m_gridBooks.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);
			m_btnRemove.Enabled = m_Duplicates.DuplicateSets.Count > 0;
			m_lblStatus.Text = m_App.Config.ZtcRootBookKey.Length == 0 ? "No ZTC root book is set (ZTCROOTBOOKKEY)"
				: m_Duplicates.DuplicateSets.Count + " duplicated ZTC book name(s)";
		}

		private void RemoveDuplicates()
		{
			Cursor = Cursors.WaitCursor;
			try
			{
				int iDeleted = m_Duplicates.Remove();
				FindDuplicates();
				m_lblStatus.Text = iDeleted + " duplicate book(s) removed; " + m_lblStatus.Text;
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
				m_lblStatus.Text = "Removing failed: " + ex.Message;
			}
			finally
			{
				Cursor = Cursors.Default;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && m_App != null)
				m_App.Dispose();
			base.Dispose(disposing);
		}
	}
}
