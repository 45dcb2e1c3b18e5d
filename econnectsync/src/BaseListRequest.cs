/*
 * Defines the bodies of the batch upload calls. Each plural request type is a list of item
 * objects, which Newtonsoft.Json writes as a JSON array. Each item type has a constructor that
 * copies one ERP row and trims the text fields it takes from that row. Reference and
 * phase-reference items also turn a picture file path into base64 JPEG data, reporting problems
 * through the sync delegate instead of throwing. Numbers and status values are copied as they
 * stand, except in cycle times, where missing values get defaults.
 */
using System;
using System.Collections.Generic;

namespace econnect.sync {
    /// <summary>
    /// Adds nothing to List&lt;T&gt;; it gives every batch body a common base and makes each one
    /// serialize as a plain array.
    /// </summary>
    public class BaseListRequest<T> : List<T> {
    }
    public class ComponentsRequest : BaseListRequest<ComponentRequest> {
    }

    public class ComponentRequest {
        public string ReferenceCode { get; set; }
        public string ComponentCode { get; set; }
        public float? Quantity { get; set; }
        public string Comment { get; set; }
        public string WorkOrderNumber { get; set; }
        public string PhaseCode { get; set; }
        public ComponentRequest () { }
        /// <summary>
        /// Null strings stay null through ?.Trim(), and Quantity stays nullable, so a missing
        /// quantity is sent as null.
        /// </summary>
        public ComponentRequest (RowExtraComponent o) {
            ReferenceCode = o.ReferenceCode?.Trim ();
            ComponentCode = o.ComponentCode?.Trim ();
            WorkOrderNumber = o.WorkOrderNumber?.Trim ();
            PhaseCode = o.PhaseCode?.Trim ();
            Quantity = o.Quantity;
            Comment = o.Comment?.Trim ();
        }
    }

    public class PhaseReferencesRequest : BaseListRequest<PhaseReferenceRequest> {
    }

    public class PhaseReferenceRequest {
        public string PhaseCode { get; set; }
        public string ReferenceCode { get; set; }
        public string Description { get; set; }
        public string Picture { get; set; }
        public string PictureFileName { get; set; }


        public PhaseReferenceRequest () { }
        /// <summary>
        /// Takes the picture from a file when PictureFile is given, and otherwise copies the row's
        /// inline Picture and PictureFileName; del may be null and only receives errors.
        /// </summary>
        public PhaseReferenceRequest (RowExtraPhaseReference o, ISyncDelegate del) {
            PhaseCode = o.PhaseCode?.Trim ();
            ReferenceCode = o.ReferenceCode?.Trim ();
            Description = o.Description?.Trim ();
            // The trimmed path is written back into the source row, so the caller's row changes as
            // well.
            o.PictureFile = o.PictureFile?.Trim();
            if (!string.IsNullOrWhiteSpace(o.PictureFile)) {
                if (System.IO.File.Exists(o.PictureFile)) {
                    var extension = System.IO.Path.GetExtension(o.PictureFile).ToLower();
                    // ToLower makes the check case-insensitive, so ".PNG" passes; a path with no
                    // extension gives an empty string and is rejected.
                    if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".gif" || extension == ".pro") {
                        Picture = Globals.PictureToJpgBase64 (o.PictureFile, del, 1000, 90L);
                        // Only the extension changes, to match the converted data, and the
                        // directory is dropped: a file part.png is sent as part.jpg.
                        PictureFileName = System.IO.Path.GetFileName(System.IO.Path.ChangeExtension(o.PictureFile, ".jpg"));
                        return;
                    } else {
                        // On this branch and on the missing-file branch, Picture and
                        // PictureFileName stay null, and the row's inline Picture is not used in
                        // their place.
                        del?.OnError($"Invalid picture extension => {extension}");
                    }
                } else {
                    del?.OnError($"Picture file not found => {o.PictureFile}");
                }
            } else {
                Picture = o.Picture;
                PictureFileName = o.PictureFileName;
            }
        }
    }

    public class PhasesRequest : BaseListRequest<PhaseRequest> {
    }
    public class PhaseRequest {
        public string Code { get; set; }
        public string Description { get; set; }
        public PhaseRequest () { }
        public PhaseRequest (RowExtraPhase o) {
            Code = o.Code?.Trim ();
            Description = o.Description?.Trim ();
        }
    }

    public class CycleTimesRequest : BaseListRequest<CycleTimeRequest> {  }
    public class CycleTimeRequest {
        public string MachineCode { get; set; }
        public string MachineName { get; set; }
        public string ReferenceCode { get; set; }
        public double CycleTime { get; set; }
        public int MachineCycles { get; set; }
        public int UnitsCycle { get; set; }
        /// <summary>
        /// There is no parameterless constructor, so every item is built from a row. A missing
        /// CycleTime becomes 0, and missing MachineCycles or UnitsCycle become 1: a row with only
        /// CycleTime 12.5 is sent as 12.5, 1, 1.
        /// </summary>
        public CycleTimeRequest (RowExtraCycleTime o) {
            MachineCode = o.MachineCode?.Trim ();
            MachineName = o.MachineName?.Trim ();
            ReferenceCode = o.ReferenceCode?.Trim ();
            CycleTime = o.CycleTime.GetValueOrDefault();
            MachineCycles = o.MachineCycles ?? 1;
            UnitsCycle = o.UnitsCycle ?? 1;
        }
    }

    public class WorkersRequest : BaseListRequest<WorkerRequest> {
    }

    public class WorkerRequest {
        public string Name { get; set; }
        public string Email { get; set; }
        public string WorkerCode { get; set; }

        public int? LanguageId { get; set; }
        public WorkerRequest () { }
        public WorkerRequest (RowExtraWorker o) {
            Name = o.Name?.Trim ();
            Email = o.Email?.Trim ();
            WorkerCode = o.WorkerCode?.Trim ();
            LanguageId = o.LanguageId;
        }
    }
    public class WorkOrdersRequest : BaseListRequest<WorkOrderRequest> {
    }
    public class WorkOrderRequest {
        public string Number { get; set; }
        public string ReferenceCode { get; set; }
        public string ReferenceDescription { get; set; }
        public string PhaseCode { get; set; }
        public string PhaseDescription { get; set; }
        public string ToolingCode { get; set; }
        public string ToolingDescription { get; set; }
        public float? Quantity { get; set; }
        public float? PreparationTime { get; set; }
        public float? ProductionTime { get; set; }
        public string ClientName { get; set; }
        public string MachineCode { get; set; }
        public string MachineName { get; set; }
        public short? Status { get; set; }
        public string Comment { get; set; }
        public string ExternalCode { get; set; }
        public WorkOrderRequest () { }
        public WorkOrderRequest (RowExtraWorkOrder o) {
            Number = o.Number?.Trim ();
            ReferenceCode = o.ReferenceCode?.Trim ();
            ReferenceDescription = o.ReferenceDescription?.Trim ();
            PhaseCode = o.PhaseCode?.Trim ();
            PhaseDescription = o.PhaseDescription?.Trim ();
            ToolingCode = o.ToolingCode?.Trim ();
            ToolingDescription = o.ToolingDescription?.Trim ();
            Quantity = o.Quantity;
            PreparationTime = o.PreparationTime;
            ProductionTime = o.ProductionTime;
            ClientName = o.ClientName?.Trim ();
            MachineCode = o.MachineCode?.Trim();
            MachineName = o.MachineName?.Trim ();
            Status = o.Status;
            Comment = o.Comment?.Trim ();
            ExternalCode = o.ExternalCode?.Trim ();
        }
    }

    public class ReferencesRequest : BaseListRequest<ReferenceRequest> {
    }
    public class ReferenceRequest {
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public string Picture { get; set; }
        public string PictureFileName { get; set; }
        public ReferenceRequest () { }
        /// <summary>
        /// Uses the same picture handling as PhaseReferenceRequest, including writing the trimmed
        /// path back to the row; IsActive is copied without any default.
        /// </summary>
        public ReferenceRequest (RowExtraReference o, ISyncDelegate del) {
            Code = o.Code?.Trim();
            Description = o.Description?.Trim();
            IsActive = o.IsActive;
            o.PictureFile = o.PictureFile?.Trim();
            if (!string.IsNullOrWhiteSpace(o.PictureFile)) {
                if (System.IO.File.Exists(o.PictureFile)) {
                    var extension = System.IO.Path.GetExtension(o.PictureFile).ToLower();
                    if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".gif" || extension == ".pro") {
                        Picture = Globals.PictureToJpgBase64 (o.PictureFile, del, 1000, 90L);
                        PictureFileName = System.IO.Path.GetFileName(System.IO.Path.ChangeExtension(o.PictureFile, ".jpg"));
                        return;
                    } else {
                        del?.OnError($"Invalid picture extension => {extension}");
                    }
                } else {
                    del?.OnError($"Picture file not found => {o.PictureFile}");
                }
            } else {
                Picture = o.Picture;
                PictureFileName = o.PictureFileName;
            }
        }
    }
    public class WorkOrderWorkersRequest : BaseListRequest<WorkOrderWorkerRequest> {
    }
    public class WorkOrderWorkerRequest {
        public string OTNumber { get; set; }
        public string ReferenceCode { get; set; }
        public string PhaseCode { get; set; }
        public string WorkerCode { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public float? Quantity { get; set; }
        public string Comment { get; set; }
        public string OTExternalCode { get; set; }
        public WorkOrderWorkerRequest () { }
        public WorkOrderWorkerRequest (RowExtraWorkOrderWorker o) {
            OTNumber = o.OTNumber?.Trim();
            ReferenceCode = o.ReferenceCode?.Trim();
            PhaseCode = o.PhaseCode?.Trim();
            WorkerCode = o.WorkerCode?.Trim();
            // StartDate and EndDate are non-nullable here, so each row value is cast to DateTime
            // and a date is never sent as null.
            StartDate = (DateTime)(o.StartDate);
            EndDate = (DateTime)(o.EndDate);
            Quantity = o.Quantity;
            Comment = o.Comment?.Trim();
            OTExternalCode = o.OTExternalCode?.Trim();
        }
    }
}
