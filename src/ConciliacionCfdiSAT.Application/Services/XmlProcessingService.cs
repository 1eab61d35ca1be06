/*
 * Takes the invoice XML records that the repository reports as pending, parses each file with LINQ
 * to XML, and rebuilds its stored detail rows: concepts, taxes, related UUIDs, complements and
 * parts. ProcessPendingAsync drives one sequential pass and catches each item's exception, so a
 * failing file is marked invalid and written to the system error log while the loop continues; one
 * process log entry closes the run. ProcessSingleAsync copies header values from
 * XmlDocumentInspector's descriptor onto the entity and gathers every child row in memory. It then
 * deletes the record's existing detail rows and inserts the new ones, so reprocessing replaces
 * rows instead of adding to them. Retention documents take a separate path that reads the related
 * document, the complements and the retained totals instead of concepts.
 */
using System.IO;
using System.Xml.Linq;
using ConciliacionCfdiSAT.Application.Contracts.Repositories;
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.Domain.Entities;
using ConciliacionCfdiSAT.Domain.Enums;

namespace ConciliacionCfdiSAT.Application.Services;

public sealed class XmlProcessingService : IXmlProcessingService
{
    private readonly ICfdiXmlRepository _cfdiXmlRepository;
    private readonly ICfdiConceptoRepository _cfdiConceptoRepository;
    private readonly ICfdiImpuestoRepository _cfdiImpuestoRepository;
    private readonly ICfdiRelacionadoRepository _cfdiRelacionadoRepository;
    private readonly ICfdiComplementoRepository _cfdiComplementoRepository;
    private readonly ICfdiParteRepository _cfdiParteRepository;
    private readonly IErrorSistemaRepository _errorSistemaRepository;
    private readonly IProcessLogService _processLogService;

    public XmlProcessingService(
        ICfdiXmlRepository cfdiXmlRepository,
        ICfdiConceptoRepository cfdiConceptoRepository,
        ICfdiImpuestoRepository cfdiImpuestoRepository,
        ICfdiRelacionadoRepository cfdiRelacionadoRepository,
        ICfdiComplementoRepository cfdiComplementoRepository,
        ICfdiParteRepository cfdiParteRepository,
        IErrorSistemaRepository errorSistemaRepository,
        IProcessLogService processLogService)
    {
        _cfdiXmlRepository = cfdiXmlRepository;
        _cfdiConceptoRepository = cfdiConceptoRepository;
        _cfdiImpuestoRepository = cfdiImpuestoRepository;
        _cfdiRelacionadoRepository = cfdiRelacionadoRepository;
        _cfdiComplementoRepository = cfdiComplementoRepository;
        _cfdiParteRepository = cfdiParteRepository;
        _errorSistemaRepository = errorSistemaRepository;
        _processLogService = processLogService;
    }

    /// <summary>
    /// Runs the same pending query that ProcessPendingAsync uses and maps each entity to a DTO;
    /// ToArray materializes the result, so the caller receives a fixed snapshot.
    /// </summary>
    public async Task<IReadOnlyCollection<XmlPendingItemDto>> GetPendingAsync(CancellationToken cancellationToken = default, CfdiDocumentType? tipoDocumento = null)
    {
        return (await _cfdiXmlRepository.GetPendingProcessingAsync(cancellationToken, tipoDocumento)).Select(item => new XmlPendingItemDto
        {
            Id = item.Id,
            UUID = item.UUID,
            RutaXml = item.RutaXml,
            FechaEmision = item.FechaEmision,
            EstadoCfdi = item.EstadoCfdi,
            Procesado = item.Procesado,
            MensajeError = item.MensajeError
        }).ToArray();
    }

    /// <summary>
    /// The pending list is read once at the start, and its Count is the denominator for progress
    /// and the totals in the result.
    /// </summary>
    public async Task<XmlProcessingResultDto> ProcessPendingAsync(string usuario, IProgress<string>? progress = null, CancellationToken cancellationToken = default, CfdiDocumentType? tipoDocumento = null)
    {
        // Local time is used here, and the same clock is used for the finish time and every audit
        // field set below.
        var startedAt = DateTime.Now;
        var pending = await _cfdiXmlRepository.GetPendingProcessingAsync(cancellationToken, tipoDocumento);
        var processed = 0;
        var failed = 0;

        foreach (var item in pending)
        {
            try
            {
                await ProcessSingleAsync(item, usuario, cancellationToken);
                processed++;
                // Progress is reported only after every 50th success. With 120 pending and no
                // failures, messages appear at 50 and 100, and failures do not advance this
                // counter.
                if (processed % 50 == 0)
                    progress?.Report($"Procesando comprobante {processed} de {pending.Count}...");
            }
            catch (Exception ex)
            {
                // The same entity instance is updated here, so header values that ApplyDescriptor
                // copied before the exception are saved together with the failure flags and
                // message.
                failed++;
                item.XmlValido = false;
                item.Procesado = false;
                item.FechaProcesamiento = DateTime.Now;
                item.MensajeError = ex.Message;
                item.UpdatedAt = DateTime.Now;
                item.UpdatedBy = usuario;
                await _cfdiXmlRepository.UpdateAsync(item, cancellationToken);
                await _errorSistemaRepository.CreateAsync(new ErrorSistema
                {
                    Modulo = SystemModuleType.ProcesamientoXml,
                    Proceso = "Procesar XML CFDI",
                    Mensaje = ex.Message,
                    Detalle = item.RutaXml,
                    StackTrace = ex.StackTrace,
                    FechaError = DateTime.Now,
                    CreatedAt = DateTime.Now,
                    CreatedBy = usuario
                }, cancellationToken);
            }
        }

        var finishedAt = DateTime.Now;
        // With no failures the run counts as Exitoso, even when nothing was pending. Failures
        // combined with at least one success give ConAdvertencias, and all failures give Error.
        // For example, 10 pending with 7 processed and 3 failed gives ConAdvertencias.
        var resultType = failed == 0 ? ProcessResultType.Exitoso : processed > 0 ? ProcessResultType.ConAdvertencias : ProcessResultType.Error;
        var message = $"Pendientes: {pending.Count}. Procesados: {processed}. Con error: {failed}.";
        progress?.Report("Finalizando y guardando bitacora de procesamiento...");
        await _processLogService.RegisterAsync(SystemModuleType.ProcesamientoXml, "Procesamiento XML CFDI", resultType, message, startedAt, finishedAt, usuario, cancellationToken);

        return new XmlProcessingResultDto
        {
            TotalPendientes = pending.Count,
            TotalProcesados = processed,
            TotalConError = failed,
            Message = message
        };
    }

    /// <summary>
    /// Throws on a missing file, a missing root element, or any error raised while loading or
    /// inspecting the XML; the caller converts each of these into a failed record.
    /// </summary>
    private async Task ProcessSingleAsync(CfdiXml entity, string usuario, CancellationToken cancellationToken)
    {
        // File.Exists returns false for a null or empty path as well, so those records also end
        // here with FileNotFoundException.
        if (!File.Exists(entity.RutaXml))
            throw new FileNotFoundException("El archivo XML no existe en la ruta registrada.", entity.RutaXml);

        // Whitespace is preserved so that complement XML, later serialized with DisableFormatting,
        // keeps its original spacing.
        var doc = XDocument.Load(entity.RutaXml, LoadOptions.PreserveWhitespace);
        var root = doc.Root ?? throw new InvalidOperationException("El XML no contiene nodo principal.");
        // The root's namespace is reused for Conceptos, Impuestos and CfdiRelacionados, so those
        // elements are found only when they share it. Complemento is matched by local name
        // instead, ignoring namespace and case.
        var cfdi = root.Name.Namespace;
        var descriptor = XmlDocumentInspector.Inspect(doc, entity.RutaXml);

        // Header fields change only in memory at this point; they are persisted by the final
        // update or by the caller's failure update.
        ApplyDescriptor(entity, descriptor);

        var conceptos = new List<ConceptoPendingInsert>();
        var impuestosGenerales = new List<CfdiImpuesto>();
        var relacionados = new List<CfdiRelacionado>();
        var complementos = new List<CfdiComplemento>();
        var partes = new List<CfdiParte>();

        if (descriptor.IsRetentionDocument)
        {
            // The retention branch fills only general taxes, related documents and complements, so
            // it produces no concepts and no parts.
            BuildRetentionDocumentData(entity.Id, root, impuestosGenerales, relacionados, complementos);
        }
        else
        {
            var conceptosNode = root.Element(cfdi + "Conceptos");
            if (conceptosNode is not null)
            {
                foreach (var conceptoNode in conceptosNode.Elements(cfdi + "Concepto"))
                {
                    var concepto = new CfdiConcepto
                    {
                        CfdiXmlId = entity.Id,
                        ClaveProdServ = AttributeValue(conceptoNode, "ClaveProdServ"),
                        NoIdentificacion = AttributeValue(conceptoNode, "NoIdentificacion"),
                        Cantidad = AttributeDecimal(conceptoNode, "Cantidad"),
                        ClaveUnidad = AttributeValue(conceptoNode, "ClaveUnidad"),
                        Unidad = AttributeValue(conceptoNode, "Unidad"),
                        Descripcion = AttributeValue(conceptoNode, "Descripcion"),
                        ValorUnitario = AttributeDecimal(conceptoNode, "ValorUnitario"),
                        Importe = AttributeDecimal(conceptoNode, "Importe"),
                        Descuento = AttributeDecimal(conceptoNode, "Descuento"),
                        ObjetoImpuesto = AttributeValue(conceptoNode, "ObjetoImp")
                    };

                    // Concept taxes get only the document id here; their concept id is set after
                    // the concept row is inserted and its id is known.
                    var impuestosConcepto = conceptoNode.Element(cfdi + "Impuestos") is { } impuestosNode
                        ? BuildTaxes(entity.Id, impuestosNode, cfdi)
                        : Array.Empty<CfdiImpuesto>();

                    // Parts go into one flat list tied only to the document id, so the stored rows
                    // do not record which concept they came from.
                    if (conceptoNode.Element(cfdi + "Parte") is not null)
                    {
                        foreach (var parteNode in conceptoNode.Elements(cfdi + "Parte"))
                        {
                            partes.Add(new CfdiParte
                            {
                                CfdiXmlId = entity.Id,
                                ClaveProdServ = AttributeValue(parteNode, "ClaveProdServ"),
                                NoIdentificacion = AttributeValue(parteNode, "NoIdentificacion"),
                                Cantidad = AttributeDecimal(parteNode, "Cantidad"),
                                Unidad = AttributeValue(parteNode, "Unidad"),
                                Descripcion = AttributeValue(parteNode, "Descripcion"),
                                ValorUnitario = AttributeDecimal(parteNode, "ValorUnitario"),
                                Importe = AttributeDecimal(parteNode, "Importe")
                            });
                        }
                    }

                    // Pairing each concept with its taxes lets the insert loop stamp the new
                    // concept id onto exactly those tax rows.
                    conceptos.Add(new ConceptoPendingInsert(concepto, impuestosConcepto));
                }
            }

            // Root-level taxes never receive a concept id, which is how they stay apart from
            // per-concept taxes in the same table.
            var impuestosNodeRaiz = root.Element(cfdi + "Impuestos");
            if (impuestosNodeRaiz is not null)
                impuestosGenerales.AddRange(BuildTaxes(entity.Id, impuestosNodeRaiz, cfdi));

            // Each CfdiRelacionados group has its own TipoRelacion, copied onto every UUID inside
            // it; a missing UUID attribute is stored as an empty string.
            foreach (var relacionadosNode in root.Elements(cfdi + "CfdiRelacionados"))
            {
                var tipoRelacion = AttributeValue(relacionadosNode, "TipoRelacion");
                foreach (var relacionadoNode in relacionadosNode.Elements(cfdi + "CfdiRelacionado"))
                {
                    relacionados.Add(new CfdiRelacionado
                    {
                        CfdiXmlId = entity.Id,
                        TipoRelacion = tipoRelacion,
                        UuidRelacionado = AttributeValue(relacionadoNode, "UUID") ?? string.Empty
                    });
                }
            }

            // Only the first direct Complemento child is read, and each element directly inside it
            // becomes one complement row.
            var complementoNode = ElementByLocalName(root, "Complemento");
            if (complementoNode is not null)
            {
                foreach (var node in complementoNode.Elements())
                {
                    complementos.Add(new CfdiComplemento
                    {
                        CfdiXmlId = entity.Id,
                        NombreComplemento = node.Name.LocalName,
                        VersionComplemento = AttributeValue(node, "Version"),
                        Resumen = BuildSummary(node),
                        XmlComplemento = node.ToString(SaveOptions.DisableFormatting)
                    });
                }
            }
        }

        // Taxes are deleted before concepts, so no tax row is left pointing at a concept id that
        // has just been removed.
        await _cfdiImpuestoRepository.DeleteByCfdiXmlIdAsync(entity.Id, cancellationToken);
        await _cfdiRelacionadoRepository.DeleteByCfdiXmlIdAsync(entity.Id, cancellationToken);
        await _cfdiComplementoRepository.DeleteByCfdiXmlIdAsync(entity.Id, cancellationToken);
        await _cfdiParteRepository.DeleteByCfdiXmlIdAsync(entity.Id, cancellationToken);
        await _cfdiConceptoRepository.DeleteByCfdiXmlIdAsync(entity.Id, cancellationToken);

        foreach (var conceptoEntry in conceptos)
        {
            // The id returned by the repository is written back onto the concept before its taxes
            // are inserted, because the taxes need it.
            conceptoEntry.Concepto.Id = await _cfdiConceptoRepository.CreateAsync(conceptoEntry.Concepto, cancellationToken);

            foreach (var impuesto in conceptoEntry.Impuestos)
            {
                impuesto.CfdiConceptoId = conceptoEntry.Concepto.Id;
                await _cfdiImpuestoRepository.CreateAsync(impuesto, cancellationToken);
            }
        }

        // Document-level taxes keep the default concept id because nothing assigns one.
        foreach (var impuesto in impuestosGenerales)
            await _cfdiImpuestoRepository.CreateAsync(impuesto, cancellationToken);

        foreach (var relacionado in relacionados)
            await _cfdiRelacionadoRepository.CreateAsync(relacionado, cancellationToken);

        foreach (var complemento in complementos)
            await _cfdiComplementoRepository.CreateAsync(complemento, cancellationToken);

        foreach (var parte in partes)
            await _cfdiParteRepository.CreateAsync(parte, cancellationToken);

        // Success clears any earlier error message and stamps the processing time, replacing the
        // values a previous failed attempt left behind.
        entity.XmlValido = true;
        entity.Procesado = true;
        entity.FechaProcesamiento = DateTime.Now;
        entity.MensajeError = null;
        entity.UpdatedAt = DateTime.Now;
        entity.UpdatedBy = usuario;
        await _cfdiXmlRepository.UpdateAsync(entity, cancellationToken);
    }

    /// <summary>
    /// Copies every header value as it is, including nulls or zeros from the descriptor, and
    /// overwrites whatever an earlier run stored.
    /// </summary>
    private static void ApplyDescriptor(CfdiXml entity, XmlDocumentDescriptor descriptor)
    {
        entity.VersionCfdi = descriptor.VersionCfdi;
        entity.Serie = descriptor.Serie;
        entity.Folio = descriptor.Folio;
        entity.FechaEmision = descriptor.FechaEmision;
        entity.Subtotal = descriptor.Subtotal;
        entity.Descuento = descriptor.Descuento;
        entity.Total = descriptor.Total;
        entity.Moneda = descriptor.Moneda;
        entity.TipoCambio = descriptor.TipoCambio;
        entity.TipoComprobante = descriptor.TipoComprobante;
        entity.MetodoPago = descriptor.MetodoPago;
        entity.FormaPago = descriptor.FormaPago;
        entity.LugarExpedicion = descriptor.LugarExpedicion;
        entity.Exportacion = descriptor.Exportacion;
    }

    /// <summary>
    /// Every lookup here matches by local name, ignoring namespace and case, unlike the
    /// namespace-bound lookups in the standard branch. Only the first CfdiRetenRelacionados element
    /// is read, and it is skipped when its UUID is blank.
    /// </summary>
    private static void BuildRetentionDocumentData(long cfdiXmlId, XElement root, ICollection<CfdiImpuesto> impuestosGenerales, ICollection<CfdiRelacionado> relacionados, ICollection<CfdiComplemento> complementos)
    {
        var retenRelacionados = ElementByLocalName(root, "CfdiRetenRelacionados");
        if (retenRelacionados is not null)
        {
            var uuidRelacionado = AttributeValue(retenRelacionados, "UUID");
            if (!string.IsNullOrWhiteSpace(uuidRelacionado))
            {
                relacionados.Add(new CfdiRelacionado
                {
                    CfdiXmlId = cfdiXmlId,
                    TipoRelacion = AttributeValue(retenRelacionados, "TipoRelacion"),
                    UuidRelacionado = uuidRelacionado
                });
            }
        }

        var complemento = ElementByLocalName(root, "Complemento");
        if (complemento is not null)
        {
            foreach (var child in complemento.Elements())
            {
                complementos.Add(new CfdiComplemento
                {
                    CfdiXmlId = cfdiXmlId,
                    NombreComplemento = child.Name.LocalName,
                    VersionComplemento = AttributeValue(child, "Version"),
                    Resumen = BuildSummary(child),
                    XmlComplemento = child.ToString(SaveOptions.DisableFormatting)
                });
            }
        }

        // Without Totales the method returns with no taxes, but the related documents and
        // complements gathered above are still kept.
        var totales = ElementByLocalName(root, "Totales");
        if (totales is null)
            return;

        // Each ImpRetenidos child becomes one retention tax with no factor type and a rate of 0;
        // its code is normalized, so ImpuestoRet "02" is stored as "002".
        foreach (var impRetenido in totales.Elements().Where(node => node.Name.LocalName.Equals("ImpRetenidos", StringComparison.OrdinalIgnoreCase)))
        {
            impuestosGenerales.Add(new CfdiImpuesto
            {
                CfdiXmlId = cfdiXmlId,
                TipoImpuesto = "Retencion",
                Impuesto = NormalizeRetentionTaxCode(AttributeValue(impRetenido, "ImpuestoRet")),
                TipoFactor = null,
                TasaOCuota = 0,
                Base = AttributeDecimal(impRetenido, "BaseRet"),
                Importe = AttributeDecimal(impRetenido, "MontoRet")
            });
        }
    }

    /// <summary>
    /// Transferred taxes are collected before withheld ones, and each missing or unparsable amount
    /// becomes 0 through AttributeDecimal.
    /// </summary>
    private static IReadOnlyCollection<CfdiImpuesto> BuildTaxes(long cfdiXmlId, XElement impuestosNode, XNamespace cfdi)
    {
        var items = new List<CfdiImpuesto>();

        var traslados = impuestosNode.Element(cfdi + "Traslados");
        if (traslados is not null)
        {
            foreach (var trasladoNode in traslados.Elements(cfdi + "Traslado"))
            {
                items.Add(new CfdiImpuesto
                {
                    CfdiXmlId = cfdiXmlId,
                    TipoImpuesto = "Traslado",
                    Impuesto = AttributeValue(trasladoNode, "Impuesto"),
                    TipoFactor = AttributeValue(trasladoNode, "TipoFactor"),
                    TasaOCuota = AttributeDecimal(trasladoNode, "TasaOCuota"),
                    Base = AttributeDecimal(trasladoNode, "Base"),
                    Importe = AttributeDecimal(trasladoNode, "Importe")
                });
            }
        }

        var retenciones = impuestosNode.Element(cfdi + "Retenciones");
        if (retenciones is not null)
        {
            foreach (var retencionNode in retenciones.Elements(cfdi + "Retencion"))
            {
                items.Add(new CfdiImpuesto
                {
                    CfdiXmlId = cfdiXmlId,
                    TipoImpuesto = "Retencion",
                    Impuesto = AttributeValue(retencionNode, "Impuesto"),
                    TipoFactor = AttributeValue(retencionNode, "TipoFactor"),
                    TasaOCuota = AttributeDecimal(retencionNode, "TasaOCuota"),
                    Base = AttributeDecimal(retencionNode, "Base"),
                    Importe = AttributeDecimal(retencionNode, "Importe")
                });
            }
        }

        return items;
    }

    /// <summary>
    /// Returns null when the attribute is absent, which callers either keep as null or replace with
    /// a default.
    /// </summary>
    private static string? AttributeValue(XElement element, string attributeName) => element.Attribute(attributeName)?.Value;

    /// <summary>
    /// NumberStyles.Any with the invariant culture accepts inputs such as "1,234.50" (read as
    /// 1234.50) and "(5)" (read as -5). An absent or unparsable value falls back to 0, so it cannot
    /// be told apart from a real zero.
    /// </summary>
    private static decimal AttributeDecimal(XElement element, string attributeName, decimal defaultValue = 0m) =>
        decimal.TryParse(AttributeValue(element, attributeName), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : defaultValue;

    /// <summary>
    /// Searches only direct children and returns the first match by local name, whatever the
    /// namespace, ignoring case.
    /// </summary>
    private static XElement? ElementByLocalName(XElement parent, string localName) =>
        parent.Elements().FirstOrDefault(node => node.Name.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The code is trimmed only for matching: " 02 " becomes "002", while " 001 " is returned with
    /// its spaces, and null stays null.
    /// </summary>
    private static string? NormalizeRetentionTaxCode(string? taxCode) => taxCode?.Trim() switch
    {
        "01" => "001",
        "02" => "002",
        "03" => "003",
        _ => taxCode
    };

    /// <summary>
    /// Takes the first five attributes in document order as "Name=Value" pairs joined by "; ".
    /// Namespace declarations count toward the five and appear under their prefix, so xmlns:x is
    /// listed as x=....
    /// </summary>
    private static string BuildSummary(XElement node)
    {
        var attributes = node.Attributes().Take(5).Select(attribute => $"{attribute.Name.LocalName}={attribute.Value}");
        return string.Join("; ", attributes);
    }

    private sealed record ConceptoPendingInsert(CfdiConcepto Concepto, IReadOnlyCollection<CfdiImpuesto> Impuestos);
}
