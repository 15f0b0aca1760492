using System;
using System.Collections.Generic;

using Sistemainventario.Models;

namespace Sistemainventario.Views
{
    /// <summary>
    /// UI wrapper para representar una devolución parcial/total de una venta.
    /// </summary>
    public class DevolucionSalidaUI
    {
        // -----------------------------
        // Folio único de la devolución
        // -----------------------------
        public string FolioDevolucion { get; set; }

        // -----------------------------
        // Fecha real del movimiento
        // -----------------------------
        public DateTime Fecha { get; set; }

        // -----------------------------
        // Motivo general de la devolución
        // (cliente insatisfecho, error, etc)
        // -----------------------------
        public string Motivo { get; set; }

        // -----------------------------
        // Total monetario devuelto
        // -----------------------------
        public decimal TotalDevolucion { get; set; }

        // -----------------------------
        // Lista de productos regresados
        // -----------------------------
        public List<DevolucionSalidaDetalle> Detalles { get; set; }
    }
}
