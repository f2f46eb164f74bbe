/*
 * Describes an Excel table by its position and size (row, col, rows, cols), an optional worksheet,
 * a list of CustomFilter conditions, a toRemove flag and display settings. The JSON constructor
 * stores every value as given, including a null filter list. The second constructor turns a null
 * filter list into an empty one, switches every display flag off, leaves the style null and
 * defaults toRemove to true. The third keeps only the name, geometry and display settings, leaving
 * the local name, worksheet and filters null and toRemove false.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace BELLERO.ClientVSTO
{
    public class Table
    {
        public string localName;
        public string originalName;
        public int row;
        public int col;
        public int rows;
        public int cols;
        public Worksheet ws;
        public Boolean toRemove;
        /// <summary>
        /// Can be null after the JSON or the name-and-style constructor, so iterating it needs a
        /// null check.
        /// </summary>
        public List<CustomFilter> fs;

        public Boolean ShowHeaders;
        public Boolean ShowAutoFilter;
        public Boolean ShowAutoFilterDropDown;
        public Boolean ShowTableStyleColumnStripes;
        public Boolean ShowTableStyleFirstColumn;
        public Boolean ShowTableStyleLastColumn;
        public Boolean ShowTableStyleRowStripes;
        public Boolean ShowTotals;
        public string TableStyle;

        /// <summary>
        /// Create a new Table object with all of its settings.
        /// </summary>
        [JsonConstructor]
        public Table(string localName, string originalName, int row, int col, int rows, int cols, Worksheet ws, List<CustomFilter> fs, Boolean toRemove,
            Boolean ShowHeaders, Boolean ShowAutoFilter, Boolean ShowAutoFilterDropDown, Boolean ShowTableStyleColumnStripes,
            Boolean ShowTableStyleFirstColumn, Boolean ShowTableStyleLastColumn, Boolean ShowTableStyleRowStripes, Boolean ShowTotals, String TableStyle)
        {
            // Json.NET matches these parameters to JSON properties by name, so renaming one
            // changes which property feeds it.
            this.localName = localName;
            this.originalName = originalName;
            this.row = row;
            this.col = col;
            this.rows = rows;
            this.cols = cols;
            this.ws = ws;
            this.fs = fs;
            this.toRemove = toRemove;

            this.ShowHeaders = ShowHeaders;
            this.ShowAutoFilter = ShowAutoFilter;
            this.ShowAutoFilterDropDown = ShowAutoFilterDropDown;
            this.ShowTableStyleColumnStripes = ShowTableStyleColumnStripes;
            this.ShowTableStyleFirstColumn = ShowTableStyleFirstColumn;
            this.ShowTableStyleLastColumn = ShowTableStyleLastColumn;
            this.ShowTableStyleRowStripes = ShowTableStyleRowStripes;
            this.ShowTotals = ShowTotals;
            this.TableStyle = TableStyle;
        }

        /// <summary>
        /// Create a new Table object with default display settings.
        /// </summary>
        public Table(string localName, string originalName, int row, int col, int rows, int cols, Worksheet ws, List<CustomFilter> fs, Boolean toRemove = true)
        {
            this.localName = localName;
            this.originalName = originalName;
            this.row = row;
            this.col = col;
            this.rows = rows;
            this.cols = cols;
            this.ws = ws;
            this.toRemove = toRemove;

            // A null list becomes an empty one, so tables from this constructor can be iterated
            // without a check.
            if (fs == null)
            {
                this.fs = new List<CustomFilter>();
            }
            else
            {
                this.fs = fs;
            }

            // Every display option starts off and TableStyle is null, so a caller who wants
            // headers or a style must set them after construction.
            ShowHeaders = false;
            ShowAutoFilter = false;
            ShowAutoFilterDropDown = false;
            ShowTableStyleColumnStripes = false;
            ShowTableStyleFirstColumn = false;
            ShowTableStyleLastColumn = false;
            ShowTableStyleRowStripes = false;
            ShowTotals = false;
            TableStyle = null;
        }

        public Table(string originalName, int row, int col, int rows, int cols, Boolean ShowHeaders, Boolean ShowAutoFilter, Boolean ShowAutoFilterDropDown,
            Boolean ShowTableStyleColumnStripes, Boolean ShowTableStyleFirstColumn, Boolean ShowTableStyleLastColumn, Boolean ShowTableStyleRowStripes,
            Boolean ShowTotals, String TableStyle)
        {
            this.originalName = originalName;
            this.row = row;
            this.col = col;
            this.rows = rows;
            this.cols = cols;

            // This form has no local name, worksheet or filter list; fs is null here, unlike in
            // the second constructor.
            localName = null;
            ws = null;
            // toRemove is false here, while the second constructor defaults it to true.
            toRemove = false;
            fs = null;
            this.ShowHeaders = ShowHeaders;
            this.ShowAutoFilter = ShowAutoFilter;
            this.ShowAutoFilterDropDown = ShowAutoFilterDropDown;
            this.ShowTableStyleColumnStripes = ShowTableStyleColumnStripes;
            this.ShowTableStyleFirstColumn = ShowTableStyleFirstColumn;
            this.ShowTableStyleLastColumn = ShowTableStyleLastColumn;
            this.ShowTableStyleRowStripes = ShowTableStyleRowStripes;
            this.ShowTotals = ShowTotals;
            this.TableStyle = TableStyle;            
        }
    }
}
