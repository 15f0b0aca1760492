/*
 * Shows one sale with its lines and the customer returns made against it, and exports the same
 * data as a PDF receipt. The constructor starts CargarDatos, which fills the labels, loads the
 * sale's detail lines and builds one display entry for each matching return with that return's
 * lines. GenerarArchivoPdf lays out the receipt with QuestPDF from _salida, _detalles and
 * _devolucionesUI into a file in the cache directory. OnGuardarPdfClicked then passes that file
 * and a suggested name to DetalleEntradaPage.GuardarPdfAsync. The PDF therefore reflects whatever
 * CargarDatos has loaded when the button is pressed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Colors = QuestPDF.Helpers.Colors;

using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Sistemainventario.Data;
using Sistemainventario.Models;

namespace Sistemainventario.Views;

public partial class DetalleSalidaPage : ContentPage
{
    private readonly Database _database;
    private readonly Salida _salida;

    /// <summary>
    /// Detail lines of this sale, shared by the on-screen list and the PDF table; empty until
    /// CargarDatos loads them.
    /// </summary>
    private List<SalidaDetalle> _detalles = new();
    /// <summary>
    /// Returns against this sale, each with its own lines, used by both the returns section and the
    /// PDF returns table.
    /// </summary>
    private List<DevolucionSalidaUI> _devolucionesUI = new();

    public DetalleSalidaPage(Database database, Salida salida)
    {
        InitializeComponent();
        _database = database;
        _salida = salida;
        CargarDatos();
    }

    private async void CargarDatos()
    {
        LblFolio.Text = "Folio: " + _salida.FolioNota;
        LblCliente.Text = "Cliente: " + _salida.ClienteNombre;
        LblFecha.Text = $"Fecha: {_salida.Fecha:dd/MM/yyyy HH:mm}";
        LblEstado.Text = "Estado: " + _salida.Estado;
        LblEstadoPago.Text = "Estado de pago: " + _salida.EstadoPago;
        LblPagado.Text = $"Pagado: {_salida.TotalPagado:C2}";
        LblTotalNota.Text = _salida.Total.ToString("C2");
        LblSaldoPendiente.Text = $"Saldo pendiente: {_salida.SaldoPendiente:C2}";

        // The list is bound to the same object the PDF later reads, so the screen and the PDF show
        // the same lines.
        _detalles = await _database.GetSalidaDetallesAsync(_salida.Id) ?? new List<SalidaDetalle>();
        ListaProductosDetalle.ItemsSource = _detalles;

        // Reads every customer return and filters by SalidaOriginalId in memory, then queries the
        // lines of each match one at a time.
        var todasDevoluciones = await _database.GetDevolucionesSalidaAsync() ?? new List<DevolucionSalida>();
        // Clearing first keeps a second run of CargarDatos from duplicating entries.
        _devolucionesUI.Clear();
        foreach (var dev in todasDevoluciones.Where(d => d.SalidaOriginalId == _salida.Id))
        {
            _devolucionesUI.Add(new DevolucionSalidaUI
            {
                FolioDevolucion = dev.FolioDevolucion,
                Fecha = dev.Fecha,
                Motivo = dev.Motivo,
                TotalDevolucion = dev.TotalDevolucion,
                Detalles = await _database.GetDevolucionSalidaDetallesAsync(dev.Id) ?? new List<DevolucionSalidaDetalle>()
            });
        }

        // The returns section is made visible only when at least one return exists; this code
        // never hides it again.
        if (_devolucionesUI.Any())
        {
            SeccionDevoluciones.IsVisible = true;
            ListaDevolucionesDetalle.ItemsSource = _devolucionesUI;
        }
    }

    private async void OnVolverClicked(object sender, EventArgs e)
    {
        await Navigation.PopModalAsync();
    }

    // Genera el PDF en un archivo temporal
    private string GenerarArchivoPdf()
    {
        // QuestPDF needs a license type set before Document.Create renders anything.
        QuestPDF.Settings.License = LicenseType.Community;
        // The Id is padded to four digits, so sale 7 writes Comprobante_Salida_0007.pdf. The name
        // depends only on the Id, so exporting the same sale again reuses the same path.
        string tempPath = Path.Combine(FileSystem.CacheDirectory, $"Comprobante_Salida_{_salida.Id:D4}.pdf");

        Document.Create(container =>
        {
            container.Page(page =>
            {
                // A Letter page with 1.5 cm margins and a 10-point default font, which every text
                // below inherits unless it sets its own size.
                page.Size(PageSizes.Letter);
                page.Margin(1.5f, Unit.Centimetre);
                // Colors here is the QuestPDF palette chosen by the alias in the using list,
                // because both MAUI and QuestPDF define a Colors type.
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(10));

                page.Header().Column(col =>
                {
                    col.Item().Text("COMPROBANTE DE VENTA").SemiBold().FontSize(18).FontColor("#107C41");
                    col.Item().PaddingBottom(10).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);
                });

                page.Content().Column(col =>
                {
                    // Two equal-width columns: customer data on the left, date and status
                    // right-aligned.
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Folio: " + _salida.FolioNota);
                            c.Item().Text("Cliente: " + _salida.ClienteNombre);
                            c.Item().Text("Teléfono: " + _salida.ClienteTelefono);
                        });
                        row.RelativeItem().AlignRight().Column(c =>
                        {
                            c.Item().Text($"Fecha: {_salida.Fecha:dd/MM/yyyy HH:mm}");
                            c.Item().Text("Estado: " + _salida.Estado).Bold();
                            c.Item().Text("Pago: " + _salida.EstadoPago).Bold();
                        });
                    });

                    col.Item().PaddingTop(20).Table(table =>
                    {
                        // The relative widths add up to 10.9, so the product column takes about 3
                        // / 10.9 ≈ 28 % of the width and SKU about 1.2 / 10.9 ≈ 11 %.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(1.2f);
                            columns.RelativeColumn(3f);
                            columns.RelativeColumn(1.2f);
                            columns.RelativeColumn(1f);
                            columns.RelativeColumn(1.5f);
                            columns.RelativeColumn(1.5f);
                            columns.RelativeColumn(1.5f);
                        });

                        // Seven header cells, one for each column defined above.
                        table.Header(header =>
                        {
                            header.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten1).PaddingBottom(5).Text("SKU").SemiBold();
                            header.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten1).PaddingBottom(5).Text("Producto").SemiBold();
                            header.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten1).PaddingBottom(5).AlignCenter().Text("Precio Cj").SemiBold();
                            header.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten1).PaddingBottom(5).AlignCenter().Text("Pzas/Kg").SemiBold();
                            header.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten1).PaddingBottom(5).AlignCenter().Text("Cajas/Bultos").FontColor("#107C41").SemiBold();
                            header.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten1).PaddingBottom(5).AlignCenter().Text("Piezas").FontColor("#107C41").SemiBold();
                            header.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten1).PaddingBottom(5).AlignRight().Text("Subtotal").SemiBold();
                        });

                        // Each detail line emits exactly seven cells. QuestPDF fills cells left to
                        // right, so adding or dropping a cell here without changing the column
                        // definitions shifts every following row.
                        foreach (var item in _detalles)
                        {
                            table.Cell().PaddingVertical(3).Text(item.CodigoProducto);
                            table.Cell().PaddingVertical(3).Text(item.NombreProducto);
                            table.Cell().PaddingVertical(3).AlignCenter().Text(item.PrecioVentaCaja.ToString("C2"));
                            // Numbers without a format string use the current culture's default
                            // double formatting.
                            table.Cell().PaddingVertical(3).AlignCenter().Text(item.PiezasPorCaja.ToString());
                            table.Cell().PaddingVertical(3).AlignCenter().Text(item.CantidadCajas.ToString());
                            table.Cell().PaddingVertical(3).AlignCenter().Text(item.CantidadPiezas.ToString());
                            table.Cell().PaddingVertical(3).AlignRight().Text(item.Subtotal.ToString("C2"));
                        }
                    });

                    // The totals come from the stored Salida fields, not from summing _detalles or
                    // the returns.
                    col.Item().PaddingTop(20).AlignRight().Text($"TOTAL GENERAL: {_salida.Total:C2}")
                       .FontSize(16).Bold().FontColor("#107C41");
                    col.Item().AlignRight().Text($"PAGADO: {_salida.TotalPagado:C2}");

                    // The returns block is drawn only when there are returns; otherwise the paid
                    // line is followed directly by the pending balance.
                    if (_devolucionesUI.Any())
                    {
                        col.Item().PaddingTop(30).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);

                        col.Item().PaddingTop(15).Text("HISTORIAL DE DEVOLUCIONES APLICADAS")
                           .FontSize(13).SemiBold().FontColor("#D13438").AlignCenter();

                        col.Item().PaddingTop(10).Table(tableDev =>
                        {
                            // Four columns: folio, date, reason and the returned amount.
                            tableDev.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(1.5f);
                                columns.RelativeColumn(2f);
                                columns.RelativeColumn(3f);
                                columns.RelativeColumn(1.5f);
                            });

                            tableDev.Header(header =>
                            {
                                header.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).PaddingBottom(5).Text("Folio Dev.").SemiBold();
                                header.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).PaddingBottom(5).Text("Fecha").SemiBold();
                                header.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).PaddingBottom(5).Text("Motivo").SemiBold();
                                header.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).PaddingBottom(5).AlignRight().Text("Abono").FontColor("#D13438").SemiBold();
                            });

                            foreach (var dev in _devolucionesUI)
                            {
                                tableDev.Cell().PaddingVertical(3).Text(dev.FolioDevolucion).SemiBold();
                                tableDev.Cell().PaddingVertical(3).Text(dev.Fecha.ToString("dd/MM/yyyy HH:mm")).FontColor(Colors.Grey.Darken1);
                                tableDev.Cell().PaddingVertical(3).Text(dev.Motivo).Italic().FontColor(Colors.Grey.Darken1);
                                // A minus sign is put in front of the formatted amount.
                                tableDev.Cell().PaddingVertical(3).AlignRight().Text($"-{dev.TotalDevolucion:C2}").FontColor("#D13438").SemiBold();

                                if (dev.Detalles != null && dev.Detalles.Any())
                                {
                                    // The line items sit in one cell that spans all four columns,
                                    // so the next return still starts in the first column.
                                    tableDev.Cell().ColumnSpan(4).PaddingBottom(10).PaddingLeft(20).Column(detailCol =>
                                    {
                                        foreach (var det in dev.Detalles)
                                        {
                                            // One text line per returned product, with its boxes,
                                            // pieces and negated subtotal, in smaller grey type.
                                            detailCol.Item().Text($"- {det.NombreProducto} | Cajas: {det.CantidadDevueltaCajas} | Pzas: {det.CantidadDevueltaPiezas} | Subtotal: -{det.SubtotalDevuelto:C2}")
                                               .FontSize(9).FontColor(Colors.Grey.Darken2);
                                        }
                                    });
                                }
                            }
                        });
                    }

                    // The pending balance is printed last, after any returns table.
                    col.Item().PaddingTop(15).AlignRight().Text($"SALDO PENDIENTE: {_salida.SaldoPendiente:C2}")
                       .FontSize(14).Bold().FontColor("#D13438");
                });
            });
        }).GeneratePdf(tempPath);

        return tempPath;
    }

    // Guarda el PDF generado en la ubicación que elija el usuario
    private async void OnGuardarPdfClicked(object sender, EventArgs e)
    {
        try
        {
            // Generation runs synchronously before any await. An exception from it, or from
            // saving, is caught below and shown to the user.
            string tempPath = GenerarArchivoPdf();

            // El nombre sugerido lleva el folio y el cliente
            string clienteLimpio = _salida.ClienteNombre?.Replace(" ", "_") ?? "Cliente";
            // Spaces in the customer name become underscores and a missing name becomes "Cliente",
            // so a customer "Tienda Centro" gives Venta_ + folio + _Tienda_Centro_ + the sale date
            // as yyyyMMdd.
            await DetalleEntradaPage.GuardarPdfAsync(this, tempPath, $"Venta_{_salida.FolioNota}_{clienteLimpio}_{_salida.Fecha:yyyyMMdd}");
        }
        catch (Exception ex)
        {
            // Any failure ends here, with the exception message shown in an alert.
            await DisplayAlert("Error", "Hubo un problema al guardar el PDF: " + ex.Message, "OK");
        }
    }
}
