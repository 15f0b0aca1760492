using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Colors = QuestPDF.Helpers.Colors;

#if WINDOWS
using Windows.Storage.Pickers;
using WinRT.Interop;
#endif

using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Sistemainventario.Data;
using Sistemainventario.Models;

namespace Sistemainventario.Views;

public partial class DetalleEntradaPage : ContentPage
{
    private readonly Database _database;
    private readonly Entrada _entrada;
    
    private List<EntradaDetalle> _detalles = new();
    private List<DevolucionUI> _devolucionesUI = new();

    public DetalleEntradaPage(Database database, Entrada entrada)
    {
        InitializeComponent();
        _database = database;
        _entrada = entrada;
        CargarDatos();
    }

    private async void CargarDatos()
    {
        LblIdSistema.Text = $"Folio Sistema: #{_entrada.Id:D4}";
        LblProveedor.Text = "Proveedor: " + _entrada.Proveedor;
        LblFolio.Text = "Factura Prov: " + _entrada.FolioFactura;
        LblFecha.Text = $"Fecha de Ingreso: {_entrada.Fecha:dd/MM/yyyy HH:mm}";
        LblEstado.Text = "Estado: " + _entrada.Estado;
        LblNotas.Text = "Notas: " + _entrada.Observaciones;
        LblTotalNota.Text = _entrada.Total.ToString("C2");

        var dbDetalles = await _database.GetEntradaDetallesAsync(_entrada.Id);
        _detalles = dbDetalles ?? new List<EntradaDetalle>();
        ListaProductosDetalle.ItemsSource = _detalles;

        var todasDevoluciones = await _database.GetDevolucionesEntradaAsync() ?? new List<DevolucionEntrada>();
        var devolucionesDeEstaEntrada = todasDevoluciones.Where(d => d.EntradaOriginalId == _entrada.Id).ToList();

        _devolucionesUI.Clear();
        foreach (var dev in devolucionesDeEstaEntrada)
        {
            var dbDetallesDev = await _database.GetDevolucionEntradaDetallesAsync(dev.Id) ?? new List<DevolucionEntradaDetalle>();
            
            _devolucionesUI.Add(new DevolucionUI
            {
                FolioDevolucion = dev.FolioDevolucion,
                Fecha = dev.Fecha,
                Motivo = dev.Motivo,
                TotalDevolucion = dev.TotalDevolucion,
                Detalles = dbDetallesDev 
            });
        }

        if (_devolucionesUI.Any())
        {
            SeccionDevoluciones.IsVisible = true;
            ListaDevolucionesDetalle.ItemsSource = _devolucionesUI;
            LblSaldoPendiente.Text = _entrada.SaldoPendiente.ToString("C2");
        }
    }

    private async void OnVolverClicked(object sender, EventArgs e)
    {
        await Navigation.PopModalAsync();
    }

    // Generación pura del PDF a un archivo temporal
    private string GenerarArchivoPdf()
    {
        QuestPDF.Settings.License = LicenseType.Community;
        string tempPath = Path.Combine(FileSystem.CacheDirectory, $"Comprobante_Entrada_{_entrada.Id:D4}.pdf");

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.Letter);
                page.Margin(1.5f, Unit.Centimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(10));

                page.Header().Column(col =>
                {
                    col.Item().Text("COMPROBANTE DE ENTRADA").SemiBold().FontSize(18).FontColor("#107C41");
                    col.Item().PaddingBottom(10).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);
                });

                page.Content().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Proveedor: " + _entrada.Proveedor);
                            c.Item().Text("Factura Prov: " + _entrada.FolioFactura);
                            c.Item().Text($"Folio Sistema: #{_entrada.Id:D4}");
                        });
                        row.RelativeItem().AlignRight().Column(c =>
                        {
                            c.Item().Text($"Fecha: {_entrada.Fecha:dd/MM/yyyy HH:mm}");
                            c.Item().Text("Estado: " + _entrada.Estado).Bold();
                        });
                    });

                    if (!string.IsNullOrWhiteSpace(_entrada.Observaciones))
                    {
                        col.Item().PaddingTop(10).Text("Notas: " + _entrada.Observaciones).Italic().FontColor(Colors.Grey.Darken1);
                    }

                    col.Item().PaddingTop(20).Table(table =>
                    {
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

                        table.Header(header =>
                        {
                            header.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten1).PaddingBottom(5).Text("SKU").SemiBold();
                            header.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten1).PaddingBottom(5).Text("Producto").SemiBold();
                            header.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten1).PaddingBottom(5).AlignCenter().Text("Costo").SemiBold();
                            header.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten1).PaddingBottom(5).AlignCenter().Text("Pzas/Kg").SemiBold();
                            header.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten1).PaddingBottom(5).AlignCenter().Text("Cajas/Bultos").FontColor("#107C41").SemiBold();
                            header.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten1).PaddingBottom(5).AlignCenter().Text("Total Pzas/Kg").FontColor("#107C41").SemiBold();
                            header.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten1).PaddingBottom(5).AlignRight().Text("Subtotal").SemiBold();
                        });

                        foreach (var item in _detalles)
                        {
                            table.Cell().PaddingVertical(3).Text(item.CodigoProducto);
                            table.Cell().PaddingVertical(3).Text(item.NombreProducto);
                            table.Cell().PaddingVertical(3).AlignCenter().Text(item.CostoCaja.ToString("C2"));
                            table.Cell().PaddingVertical(3).AlignCenter().Text(item.PiezasPorCaja.ToString());
                            table.Cell().PaddingVertical(3).AlignCenter().Text(item.Cantidad.ToString());
                            table.Cell().PaddingVertical(3).AlignCenter().Text(item.TotalPiezas.ToString());
                            table.Cell().PaddingVertical(3).AlignRight().Text(item.Subtotal.ToString("C2"));
                        }
                    });

                    col.Item().PaddingTop(20).AlignRight().Text($"TOTAL GENERAL: {_entrada.Total:C2}")
                       .FontSize(16).Bold().FontColor("#107C41");

                    if (_devolucionesUI.Any())
                    {
                        col.Item().PaddingTop(30).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);
                        
                        col.Item().PaddingTop(15).Text("HISTORIAL DE DEVOLUCIONES APLICADAS")
                           .FontSize(13).SemiBold().FontColor("#D13438").AlignCenter();

                        col.Item().PaddingTop(10).Table(tableDev =>
                        {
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
                                tableDev.Cell().PaddingVertical(3).AlignRight().Text($"-{dev.TotalDevolucion:C2}").FontColor("#D13438").SemiBold();

                                if (dev.Detalles != null && dev.Detalles.Any())
                                {
                                    tableDev.Cell().ColumnSpan(4).PaddingBottom(10).PaddingLeft(20).Column(detailCol =>
                                    {
                                        foreach (var det in dev.Detalles)
                                        {
                                            detailCol.Item().Text($"- {det.NombreProducto} | Cajas: {det.CantidadDevueltaCajas} | Pzas: {det.CantidadDevueltaPiezas} | Subtotal: -{det.SubtotalDevuelto:C2}")
                                               .FontSize(9).FontColor(Colors.Grey.Darken2);
                                        }
                                    });
                                }
                            }
                        });

                        col.Item().PaddingTop(15).AlignRight().Text($"SALDO PENDIENTE: {_entrada.SaldoPendiente:C2}")
                           .FontSize(14).Bold().FontColor("#D13438");
                    }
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
            // 1) Generar el archivo agnósticamente
            string tempPath = GenerarArchivoPdf();

            // 2) Configurar y abrir el selector de guardado nativo de Windows
            // Opcional: Usamos el nombre del proveedor en el nombre sugerido de descarga
            string proveedorLimpio = _entrada.Proveedor?.Replace(" ", "_") ?? "Proveedor";
            await GuardarPdfAsync(this, tempPath, $"Entrada_{_entrada.Id:D4}_{proveedorLimpio}_{_entrada.Fecha:yyyyMMdd}");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", "Hubo un problema al guardar el PDF: " + ex.Message, "OK");
        }
    }

    // El selector de guardado nativo de Windows copia el PDF temporal donde elija el usuario
    internal static async Task GuardarPdfAsync(Page pagina, string tempPath, string nombreSugerido)
    {
        #if WINDOWS
        var mauiWindow = Microsoft.Maui.Controls.Application.Current?.MainPage?.Window;
        if (mauiWindow?.Handler?.PlatformView is Microsoft.UI.Xaml.Window uiWindow)
        {
            IntPtr windowHandle = WinRT.Interop.WindowNative.GetWindowHandle(uiWindow);
            FileSavePicker savePicker = new FileSavePicker();
            InitializeWithWindow.Initialize(savePicker, windowHandle);

            savePicker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary;
            savePicker.FileTypeChoices.Add("Archivo PDF", new List<string>() { ".pdf" });
            
            savePicker.SuggestedFileName = nombreSugerido;

            var storageFile = await savePicker.PickSaveFileAsync();
            if (storageFile != null)
            {
                using (var fileStream = File.OpenRead(tempPath))
                using (var stream = await storageFile.OpenStreamForWriteAsync())
                {
                    stream.SetLength(0);
                    await fileStream.CopyToAsync(stream);
                }

                // Muestra el diálogo de éxito asegurando que estamos en el hilo principal implícitamente por el handler del botón
                await pagina.DisplayAlert("Éxito", "El PDF se guardó correctamente.", "OK");
            }
        }
        #endif
    }
}
