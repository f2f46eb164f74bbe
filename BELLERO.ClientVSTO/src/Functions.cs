/*
 * Wraps a few user32 clipboard and window calls and builds a lookup table from localized Excel
 * action labels to ExcelAction values. ClearClipboard opens the clipboard, empties it, and closes
 * it only if the open succeeded. It logs exceptions instead of passing them on.
 * initExcelLanguageActions must run before excelLanguageActions is read, because the field stays
 * null until then. The table is filled one language group at a time, and each group has its own
 * try block, so a failure in one group is logged and the later groups still load.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing.Printing;
using Microsoft.Office.Interop.Excel;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Excel = Microsoft.Office.Interop.Excel;

namespace BELLERO.ClientVSTO
{
    internal partial class Functions
    {

        /// <summary>
        /// EmptyClipboard only works while this process holds the clipboard open through
        /// OpenClipboard, which is why ClearClipboard calls it between the open and close calls;
        /// "user32" resolves to the same user32.dll as the other imports.
        /// </summary>
        [DllImport("user32")]
        public static extern bool EmptyClipboard();


        /// <summary>
        /// Returns false when another window already holds the clipboard open; passing IntPtr.Zero
        /// as owner ties the open clipboard to the current task rather than to a window.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool OpenClipboard(IntPtr hWndNewOwner);

        /// <summary>
        /// Must be called once for each successful OpenClipboard; until then, other applications
        /// cannot open the clipboard.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool CloseClipboard();

        /// <summary>
        /// Gives the handle of the window that currently has the clipboard open, or IntPtr.Zero
        /// when no window does.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetOpenClipboardWindow();

        //Used to get the PID
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int GetWindowThreadProcessId(HandleRef handle, out int processId);


        

        
        /// <summary>
        /// Works on a best-effort basis: a failed open leaves the clipboard untouched, and any
        /// exception from the interop calls is logged here, so callers never receive an error from
        /// this method.
        /// </summary>
        static private void ClearClipboard()
        {
            Logger.Info("ClearClipboard run");

            // Starts false so the finally block can tell whether a CloseClipboard is owed, even
            // when OpenClipboard throws before returning.
            bool open = false;
            try
            {
                // The owner handle passed in is whatever GetOpenClipboardWindow reports, which is
                // zero when nobody has the clipboard open; a false result leaves open false and
                // skips the emptying.
                open = OpenClipboard(GetOpenClipboardWindow());
                // EmptyClipboard is only meaningful inside a successful open, so a failed open
                // means the existing contents simply stay.
                if (open)
                {
                    EmptyClipboard();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in ClearClipboard", ex);
            }
            finally
            {
                // Closing only after a successful open keeps the calls paired; skipping this after
                // a successful open would leave the clipboard locked for every other program.
                if (open) { CloseClipboard(); }
            }
        }

        /// <summary>
        /// Keys are exact label texts in several interface languages, and values are the
        /// ExcelAction each label stands for. The default comparer makes lookups ordinal and
        /// case-sensitive, so "paste" does not find the "Paste" entry, and spaces and invisible
        /// characters must match exactly.
        /// </summary>
        public static Dictionary<String, ExcelAction> excelLanguageActions;

        /// <summary>
        /// After this runs, both excelLanguageActions["Paste"] and excelLanguageActions["Incolla"]
        /// return ExcelAction.PASTE. Not every language group maps all thirteen actions in the
        /// English group, and the indexer throws KeyNotFoundException for any label without an
        /// entry, so TryGetValue or ContainsKey suits text that may not be listed.
        /// </summary>
        public static void initExcelLanguageActions()
        {
            // Each call assigns a new dictionary, so a second call rebuilds the table from scratch
            // instead of failing on keys already present; code still holding the old reference
            // keeps seeing the old table.
            excelLanguageActions = new Dictionary<String, ExcelAction>();
            //ENGLISH
            try
            {
                // Dictionary.Add throws ArgumentException for a key already present, and the throw
                // jumps to this group's catch. The remaining entries of this group are skipped,
                // while entries already added and all later groups still go in.
                excelLanguageActions.Add("Paste", ExcelAction.PASTE);
                excelLanguageActions.Add("Clear", ExcelAction.CLEAR);
                excelLanguageActions.Add("Delete", ExcelAction.DELETE);
                excelLanguageActions.Add("Insert Cells", ExcelAction.INSERT_CELLS);
                excelLanguageActions.Add("Delete Row", ExcelAction.DELETE_ROW);
                excelLanguageActions.Add("Add Table Row", ExcelAction.ADD_TABLE_ROW);
                excelLanguageActions.Add("Insert Rows", ExcelAction.INSERT_ROWS);
                excelLanguageActions.Add("Delete Column", ExcelAction.DELETE_COLUMN);
                excelLanguageActions.Add("Add Table Column", ExcelAction.ADD_TABLE_COLUMN);
                excelLanguageActions.Add("Insert Columns", ExcelAction.INSERT_COLUMNS);
                excelLanguageActions.Add("Drag and Drop", ExcelAction.DRAG_AND_DROP);
                excelLanguageActions.Add("Cut Cells", ExcelAction.CUT_CELLS);
                excelLanguageActions.Add("Copied Cells", ExcelAction.COPIED_CELLS);
            }
            catch (Exception ex)
            {
                // Logged and swallowed so a failure in one language group never stops the
                // following groups from being added.
                Logger.Error("Exception in initExcelLanguageActions, Language: EN", ex);
            }

            //ITALIAN
            try
            {
                excelLanguageActions.Add("Incolla", ExcelAction.PASTE);
                excelLanguageActions.Add("Cancella", ExcelAction.CLEAR);
                // Matching is exact, not by prefix: "Elimina" here and the Spanish "Eliminar" are
                // separate keys, and a label reading "Elimina riga" finds DELETE_ROW, not DELETE.
                excelLanguageActions.Add("Elimina", ExcelAction.DELETE);
                excelLanguageActions.Add("Inserisci celle", ExcelAction.INSERT_CELLS);
                excelLanguageActions.Add("Elimina riga", ExcelAction.DELETE_ROW);
                excelLanguageActions.Add("Aggiungi riga", ExcelAction.ADD_TABLE_ROW);
                excelLanguageActions.Add("Inserisci righe", ExcelAction.INSERT_ROWS);
                excelLanguageActions.Add("Elimina colonna", ExcelAction.DELETE_COLUMN);
                excelLanguageActions.Add("Aggiungi colonna tabella", ExcelAction.ADD_TABLE_COLUMN);
                excelLanguageActions.Add("Inserisci colonne", ExcelAction.INSERT_COLUMNS);
                excelLanguageActions.Add("Trascina selezione", ExcelAction.DRAG_AND_DROP);
                excelLanguageActions.Add("Celle tagliate", ExcelAction.CUT_CELLS);
                excelLanguageActions.Add("Celle copiate", ExcelAction.COPIED_CELLS);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in initExcelLanguageActions, Language: IT", ex);
            }


            //JAPAN
            try
            {
                // This group maps twelve actions with no ADD_TABLE_ROW key, so a Japanese label
                // for that action resolves to nothing.
                excelLanguageActions.Add("貼り付け", ExcelAction.PASTE);
                excelLanguageActions.Add("クリア", ExcelAction.CLEAR);
                excelLanguageActions.Add("削除", ExcelAction.DELETE);
                excelLanguageActions.Add("セルの挿入", ExcelAction.INSERT_CELLS);
                excelLanguageActions.Add("行の削除", ExcelAction.DELETE_ROW);
                excelLanguageActions.Add("行の挿入", ExcelAction.INSERT_ROWS);
                excelLanguageActions.Add("列の削除", ExcelAction.DELETE_COLUMN);
                excelLanguageActions.Add("テーブルの列の追加", ExcelAction.ADD_TABLE_COLUMN);
                excelLanguageActions.Add("列を挿入", ExcelAction.INSERT_COLUMNS);
                excelLanguageActions.Add("ドラッグ アンド ドロップ", ExcelAction.DRAG_AND_DROP);
                excelLanguageActions.Add("切り取ったセル", ExcelAction.CUT_CELLS);
                excelLanguageActions.Add("コピーしたセル", ExcelAction.COPIED_CELLS);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in initExcelLanguageActions, Language: JP", ex);
            }


            //FRANCE
            try
            {
                excelLanguageActions.Add("Coller", ExcelAction.PASTE);
                excelLanguageActions.Add("Effacer", ExcelAction.CLEAR);
                excelLanguageActions.Add("Supprimer", ExcelAction.DELETE);
                excelLanguageActions.Add("Insérer des cellules", ExcelAction.INSERT_CELLS);
                excelLanguageActions.Add("Supprimer la ligne", ExcelAction.DELETE_ROW);
                excelLanguageActions.Add("Ajouter une ligne de tableau", ExcelAction.ADD_TABLE_ROW);
                excelLanguageActions.Add("Insertion de ligne", ExcelAction.INSERT_ROWS);
                excelLanguageActions.Add("Supprimer la colonne", ExcelAction.DELETE_COLUMN);
                excelLanguageActions.Add("Ajouter une colonne de tableau", ExcelAction.ADD_TABLE_COLUMN);
                excelLanguageActions.Add("Insertion de colonne", ExcelAction.INSERT_COLUMNS);
                excelLanguageActions.Add("Glisser-déplacer", ExcelAction.DRAG_AND_DROP);
                excelLanguageActions.Add("Cellule coupée", ExcelAction.CUT_CELLS);
                excelLanguageActions.Add("Cellule coupiée", ExcelAction.COPIED_CELLS);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in initExcelLanguageActions, Language: FR", ex);
            }

            //GERMAN
            try
            {
                excelLanguageActions.Add("Einfügen", ExcelAction.PASTE);
                excelLanguageActions.Add("Inhalte löschen", ExcelAction.CLEAR);
                excelLanguageActions.Add("Löschen", ExcelAction.DELETE);
                excelLanguageActions.Add("Zellen einfügen", ExcelAction.INSERT_CELLS);
                excelLanguageActions.Add("Zeile löschen", ExcelAction.DELETE_ROW);
                excelLanguageActions.Add("Tabellenzeile hinzufügen", ExcelAction.ADD_TABLE_ROW);
                excelLanguageActions.Add("Zeilen einfügen", ExcelAction.INSERT_ROWS);
                excelLanguageActions.Add("Spalte löschen", ExcelAction.DELETE_COLUMN);
                excelLanguageActions.Add("Tabellenspalte hinzufügen", ExcelAction.ADD_TABLE_COLUMN);
                excelLanguageActions.Add("Spalten einfügen", ExcelAction.INSERT_COLUMNS);
                // The key has two spaces between the words, and since lookups are ordinal, only
                // text with exactly that spacing matches.
                excelLanguageActions.Add("Drag  Drop", ExcelAction.DRAG_AND_DROP);
                excelLanguageActions.Add("Ausgeschnittene Zellen", ExcelAction.CUT_CELLS);
                excelLanguageActions.Add("Kopierte Zellen", ExcelAction.COPIED_CELLS);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in initExcelLanguageActions, Language: DE", ex);
            }

            //SPAIN
            try
            {
                excelLanguageActions.Add("Pegar", ExcelAction.PASTE);
                excelLanguageActions.Add("Borrar", ExcelAction.CLEAR);
                excelLanguageActions.Add("Eliminar", ExcelAction.DELETE);
                excelLanguageActions.Add("Insertar celdas", ExcelAction.INSERT_CELLS);
                excelLanguageActions.Add("Eliminar fila", ExcelAction.DELETE_ROW);
                excelLanguageActions.Add("Agregar fila a la tabla", ExcelAction.ADD_TABLE_ROW);
                excelLanguageActions.Add("Insertar filas", ExcelAction.INSERT_ROWS);
                excelLanguageActions.Add("Eliminar columna", ExcelAction.DELETE_COLUMN);
                excelLanguageActions.Add("Agregar columna de tabla", ExcelAction.ADD_TABLE_COLUMN);
                excelLanguageActions.Add("Insertar columnas", ExcelAction.INSERT_COLUMNS);
                excelLanguageActions.Add("Arrastrar y colocar", ExcelAction.DRAG_AND_DROP);
                excelLanguageActions.Add("Celdas cortadas", ExcelAction.CUT_CELLS);
                excelLanguageActions.Add("Celdas copiadas", ExcelAction.COPIED_CELLS);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in initExcelLanguageActions, Language: ES", ex);
            }


            //Greece
            try
            {
                excelLanguageActions.Add("Επικόλληση", ExcelAction.PASTE);
                excelLanguageActions.Add("Απαλοιφή", ExcelAction.CLEAR);
                excelLanguageActions.Add("Διαγραφή", ExcelAction.DELETE);
                excelLanguageActions.Add("Εισαγωγή κελιών", ExcelAction.INSERT_CELLS);
                excelLanguageActions.Add("Διαγραφή γραμμής", ExcelAction.DELETE_ROW);
                excelLanguageActions.Add("Προσθήκη γραμμής πίνακα", ExcelAction.ADD_TABLE_ROW);
                excelLanguageActions.Add("Εισαγωγή γραμμών", ExcelAction.INSERT_ROWS);
                excelLanguageActions.Add("Διαγραφή στήλης", ExcelAction.DELETE_COLUMN);
                excelLanguageActions.Add("Προσθήκη στήλης πίνακα", ExcelAction.ADD_TABLE_COLUMN);
                excelLanguageActions.Add("Εισαγωγή στηλών", ExcelAction.INSERT_COLUMNS);
                excelLanguageActions.Add("Μεταφορά και απόθεση", ExcelAction.DRAG_AND_DROP);
                excelLanguageActions.Add("Αποκομμένα κελιά", ExcelAction.CUT_CELLS);
                excelLanguageActions.Add("Αντιγραμμένα κελιά", ExcelAction.COPIED_CELLS);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in initExcelLanguageActions, Language: GR", ex);
            }


            //RUSSIA
            try
            {
                // Several keys in this group begin in lowercase; with case-sensitive matching, the
                // same words with a capital first letter would not be found.
                excelLanguageActions.Add("вставку", ExcelAction.PASTE);
                excelLanguageActions.Add("очистку", ExcelAction.CLEAR);
                excelLanguageActions.Add("Удалить", ExcelAction.DELETE);
                excelLanguageActions.Add("Вставить ячейки", ExcelAction.INSERT_CELLS);
                excelLanguageActions.Add("Удалить строку", ExcelAction.DELETE_ROW);
                excelLanguageActions.Add("Добавить строку таблицы", ExcelAction.ADD_TABLE_ROW);
                excelLanguageActions.Add("вставку строк", ExcelAction.INSERT_ROWS);
                excelLanguageActions.Add("Удалить столбец", ExcelAction.DELETE_COLUMN);
                excelLanguageActions.Add("Добавить столбец таблицы", ExcelAction.ADD_TABLE_COLUMN);
                excelLanguageActions.Add("вставку столбцов", ExcelAction.INSERT_COLUMNS);
                excelLanguageActions.Add("перетаскивание", ExcelAction.DRAG_AND_DROP);
                excelLanguageActions.Add("Вырезанные ячейки", ExcelAction.CUT_CELLS);
                excelLanguageActions.Add("Скопированные ячейки", ExcelAction.COPIED_CELLS);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in initExcelLanguageActions, Language: RU", ex);
            }


            //ARAB
            try
            {
                excelLanguageActions.Add("لصق", ExcelAction.PASTE);
                excelLanguageActions.Add("مسح", ExcelAction.CLEAR);
                excelLanguageActions.Add("حذف", ExcelAction.DELETE);
                excelLanguageActions.Add("إدراج خلايا", ExcelAction.INSERT_CELLS);
                excelLanguageActions.Add("حذف صف", ExcelAction.DELETE_ROW);
                excelLanguageActions.Add("إضافة صف للجدول", ExcelAction.ADD_TABLE_ROW);
                excelLanguageActions.Add("إدراج صفوف", ExcelAction.INSERT_ROWS);
                excelLanguageActions.Add("حذف عمود", ExcelAction.DELETE_COLUMN);
                excelLanguageActions.Add("إضافة عمود للجدول", ExcelAction.ADD_TABLE_COLUMN);
                excelLanguageActions.Add("إدراج أعمدة", ExcelAction.INSERT_COLUMNS);
                excelLanguageActions.Add("السحب والإفلات", ExcelAction.DRAG_AND_DROP);
                excelLanguageActions.Add("خلايا مقصوصة", ExcelAction.CUT_CELLS);
                excelLanguageActions.Add("خلايا منسوخة", ExcelAction.COPIED_CELLS);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in initExcelLanguageActions, Language: AR", ex);
            }


            //Chinese Simplified CH-CN
            try
            {
                // This group adds only two actions; the other Simplified Chinese labels follow in
                // the next block, so a failure here cannot drop them.
                excelLanguageActions.Add("清除", ExcelAction.CLEAR);
                excelLanguageActions.Add("拖放", ExcelAction.DRAG_AND_DROP);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in initExcelLanguageActions, Language: CH", ex);
            }


            //Chinese Simplified ZH-CN
            try
            {
                excelLanguageActions.Add("粘贴", ExcelAction.PASTE);
                // The key ends in two U+200B zero-width space characters, so only a label that
                // also carries them matches; the plain two-character word without them gives no
                // hit.
                excelLanguageActions.Add("删除\u200B\u200B", ExcelAction.DELETE);
                excelLanguageActions.Add("插入单元格", ExcelAction.INSERT_CELLS);
                excelLanguageActions.Add("删除行", ExcelAction.DELETE_ROW);
                excelLanguageActions.Add("添加表行", ExcelAction.ADD_TABLE_ROW);
                excelLanguageActions.Add("插入行", ExcelAction.INSERT_ROWS);
                excelLanguageActions.Add("删除列", ExcelAction.DELETE_COLUMN);
                excelLanguageActions.Add("添加表列", ExcelAction.ADD_TABLE_COLUMN);
                excelLanguageActions.Add("插入列", ExcelAction.INSERT_COLUMNS);
                excelLanguageActions.Add("剪切单元格", ExcelAction.CUT_CELLS);
                excelLanguageActions.Add("复制单元格", ExcelAction.COPIED_CELLS);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in initExcelLanguageActions, Language: ZH-CN", ex);
            }


            //Chinese Traditional ZH-TW
            try
            {
                // Traditional character forms such as 刪 differ, as strings, from the simplified 删
                // in the previous group, so these Adds do not collide with it. This group has no
                // CLEAR, INSERT_ROWS or DRAG_AND_DROP entry.
                excelLanguageActions.Add("貼上", ExcelAction.PASTE);
                // Like its simplified counterpart, this key ends in two U+200B characters that an
                // incoming label must also contain to match.
                excelLanguageActions.Add("刪除\u200B\u200B", ExcelAction.DELETE);
                excelLanguageActions.Add("插入儲存格", ExcelAction.INSERT_CELLS);
                // "刪除列" maps to DELETE_ROW here, while the simplified "删除列" maps to DELETE_COLUMN.
                // The two strings differ in their first character, so each lookup returns the
                // action from its own group.
                excelLanguageActions.Add("刪除列", ExcelAction.DELETE_ROW);
                excelLanguageActions.Add("新增表格列", ExcelAction.ADD_TABLE_ROW);
                excelLanguageActions.Add("刪除欄", ExcelAction.DELETE_COLUMN);
                excelLanguageActions.Add("新增表格欄", ExcelAction.ADD_TABLE_COLUMN);
                excelLanguageActions.Add("插入欄", ExcelAction.INSERT_COLUMNS);
                excelLanguageActions.Add("剪下儲存格", ExcelAction.CUT_CELLS);
                excelLanguageActions.Add("複製儲存格", ExcelAction.COPIED_CELLS);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in initExcelLanguageActions, Language: ZH-TW", ex);
            }

            //PORTUGAL
            try
            {
                // This group has no DELETE entry. "Eliminar linha" and "Eliminar coluna" differ
                // from the Spanish "Eliminar fila" and "Eliminar columna", so they add without
                // clashing.
                excelLanguageActions.Add("Colar", ExcelAction.PASTE);
                excelLanguageActions.Add("Limpar", ExcelAction.CLEAR);
                excelLanguageActions.Add("Inserir células", ExcelAction.INSERT_CELLS);
                excelLanguageActions.Add("Eliminar linha", ExcelAction.DELETE_ROW);
                excelLanguageActions.Add("Adicionar Linha da Tabela", ExcelAction.ADD_TABLE_ROW);
                excelLanguageActions.Add("Inserir linhas", ExcelAction.INSERT_ROWS);
                excelLanguageActions.Add("Eliminar coluna", ExcelAction.DELETE_COLUMN);
                excelLanguageActions.Add("Adicionar Coluna da Tabela", ExcelAction.ADD_TABLE_COLUMN);
                excelLanguageActions.Add("Inserir colunas", ExcelAction.INSERT_COLUMNS);
                excelLanguageActions.Add("Arrastar e largar", ExcelAction.DRAG_AND_DROP);
                excelLanguageActions.Add("Cortar células", ExcelAction.CUT_CELLS);
                excelLanguageActions.Add("Células copiadas", ExcelAction.COPIED_CELLS);
            }
            catch (Exception ex)
            {
                // This is the last group; after its catch, the method returns with whatever
                // entries were added, and no caller sees an exception from any group.
                Logger.Error("Exception in initExcelLanguageActions, Language: PT", ex);
            }

        }

    }
    
}
