/*
 * Defines plain data holders that are passed between Excel and JSON. SelectMetadata is the one
 * with logic. It reads an SSSObj's worksheet or chart sheet, its type, its partial range and its
 * permission into strings and flags. When reading a chart name throws, it puts in "ERROR CHART"
 * and sets the object's errorChart flag. PullResponse can be built from a JSON string through its
 * static Deserialize, which uses the constructor marked for Json.NET.
 */
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using System;
using BELLERO.Client.Common;
using Excel = Microsoft.Office.Interop.Excel;

namespace BELLERO.ClientVSTO
{
    public class SelectedVersioning
    {
        public int workbook;
        public int levelChild;
        public int selected;
        public bool isExpanded;

        public SelectedVersioning(int workbook, int levelChild, int selected, bool isExpanded)
        {
            this.workbook = workbook;
            this.levelChild = levelChild;
            this.selected = selected;
            this.isExpanded = isExpanded;
        }
    }

    public class SelectMetadata
    {
        public string parentName;
        public string name;
        public string description;
        public string localKey;
        public string localId;
        public Client.Common.ObjType type;
        public string range;
        public Boolean isFullSheet;
        public Boolean isFullSheetChart;
        public ViewPermissionType viewPermissionType;

        /// <summary>
        /// A non-null wsChart selects the chart-sheet path. Otherwise obj.ws must be set, because
        /// its Parent and Name are read without a guard.
        /// </summary>
        public SelectMetadata(SSSObj obj)
        {
            if (obj.wsChart == null)
            {
                this.parentName = ((Excel.Workbook)obj.ws.Parent).Name;
                this.name = obj.ws.Name;
                this.isFullSheetChart = false;
            }
            else
            {
                // Reading the chart sheet's parent or name can throw, and the catch lets
                // construction go on with a placeholder parent name and an empty name.
                try
                {
                    this.parentName = ((Excel.Workbook)obj.wsChart.Parent).Name;
                    this.name = obj.wsChart.Name;
                    this.isFullSheetChart = true;
                }
                catch
                {
                    this.parentName = "ERROR CHART";
                    this.name = "";
                    this.isFullSheetChart = true;
                }
            }
            this.localKey = obj.GetLocalKey();
            this.localId = obj.localId;

            this.description = obj.description;

            // A form object is reported as FORM, whatever its own type field holds.
            if (obj.is_form)
            {
                this.type = ObjType.FORM;
            }
            else
            {
                this.type = obj.type;
            }

            // For charts the range holds a name, not an address. It starts as "Chart" and then
            // takes the chart object's name. If a chart sheet is also set, its name wins because
            // it is read last. Each failed read stores "ERROR CHART" and marks obj.errorChart.
            if (obj.partialType == PartialType.CHART)
            {
                this.isFullSheet = false;
                this.range = "Chart";
                if (obj.chartObject != null)
                {
                    try
                    {
                        this.range = obj.chartObject.Name;
                    }
                    catch
                    {
                        this.range = "ERROR CHART";
                        obj.errorChart = true;
                    }
                }
                if (obj.wsChart != null)
                {
                    try
                    {
                        this.range = obj.wsChart.Name;
                    }
                    catch
                    {
                        this.range = "ERROR CHART";
                        obj.errorChart = true;
                    }
                }
            }
            else if (obj.partialType != PartialType.FULL_SHEET)
            {
                this.isFullSheet = false;
                Excel.Range range = obj.GetRange(false);
                if (range != null)
                {
                    // Gives a relative A1 address without dollar signs, for example B2:D5 rather
                    // than $B$2:$D$5.
                    this.range = range.get_Address(false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                }
            }
            else
            {
                // Full-sheet objects carry an empty range string instead of an address.
                this.isFullSheet = true;
                this.range = "";
            }

            this.viewPermissionType = obj.getPermission();
        }
    }

    public class ResponsePutData
    {
        public object[,] values;
        public object[,] formulas;
        public byte[] buffer;
        public string listTableInWs;

        public ResponsePutData(object[,] values, object[,] formulas, string listTableInWs)
        {
            this.values = values;
            this.formulas = formulas;
            this.listTableInWs = listTableInWs;
        }
    }

    public class CheckRecipientsResponse
    {
        public bool publicRegistration;
        public System.Collections.Generic.LinkedList<string> unknownUsers;

        public CheckRecipientsResponse(bool publicRegistration, System.Collections.Generic.LinkedList<string> unknownUsers)
        {
            this.publicRegistration = publicRegistration;
            this.unknownUsers = unknownUsers;
        }
    }

    public class PullResponse
    {
        public string id;
        public string viewServer;
        public string fileName;
        public List<string> optionalFileName;
        public long seqNum;
        public SharingObj sharingObj;

        /// <summary>
        /// Json.NET picks this constructor and matches JSON properties to the parameter names.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        public PullResponse(string id, string viewServer, string fileName, List<string> optionalFileName, long seqNum, SharingObj sharingObj)
        {
            this.id = id;
            this.viewServer = viewServer;
            this.fileName = fileName;
            this.optionalFileName = optionalFileName;
            this.seqNum = seqNum;
            this.sharingObj = sharingObj;
        }

        /// <summary>
        /// Parses a JSON string into a PullResponse through the constructor marked above.
        /// </summary>
        public static PullResponse Deserialize(string serialized)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<PullResponse>(serialized);
        }
    }
}
