/*
 * Turns grouped spreadsheet rows into accounting documents through the Evolution SDK: all customer
 * documents first, then all supplier documents. Rows are grouped by an upper-cased key from
 * columns 3 and 4. Each group becomes one header, filled from ReadDocumentHeader, plus one detail
 * line per row. Each document is saved, given header user fields, optionally processed, and then
 * patched with direct SQL on InvNum and the posting tables. Failures are caught and counted per
 * document so later documents still run, and a non-zero count after both passes raises one
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Pastel.Evolution;

namespace Document_Import
{
    public partial class frmMain : Form
	{
		/// <summary>
		/// Doubles each single quote so the value can sit inside a quoted SQL literal; for example
		/// it's becomes it''s. A null value gives an empty string instead of failing.
		/// </summary>
		private static string EscapeSqlLiteral(string value)
		{
			return value == null ? string.Empty : value.Replace("'", "''");
		}

		/// <summary>
		/// Imports every grouped document in dtMain. In a scheduled run the caller's confirmMaximum
		/// and process values are used; in an interactive run both are replaced by Yes/No answers.
		/// Exceptions are caught per document, logged and counted, and one exception is thrown at
		/// the end if any document failed.
		/// </summary>
		private void ImportDocuments(bool blnScheduledRun, bool confirmMaximum, bool process)
		{
			txtProgress.Text = "Importing documents ...";

			// Only interactive runs prompt, so a scheduled run never waits on a dialog.
			if (!blnScheduledRun)
			{
				var result = MessageBox.Show("Would you like to confirm maximum quantities?", Text, MessageBoxButtons.YesNo);
				confirmMaximum = result == DialogResult.Yes;
				Log("Confirm Maximum Quantities: [" + (confirmMaximum ? "Yes" : "No") + "]", Color.Black);

				result = MessageBox.Show("Would you like to create processed documents?", Text, MessageBoxButtons.YesNo);
				process = result == DialogResult.Yes;
				Log("Create Processed Documents: [" + (process ? "Yes" : "No") + "]", Color.Black);
			}

			// Create the SDK service item used for GL account lines
			if (InventoryItem.FindByCode("SDK") == -1)
			{
				// A failure to create the item is only logged, and the import carries on to the
				// documents.
				try
				{
					var item = new InventoryItem
					{
						Code = "SDK",
						IsServiceItem = true,
						IsWarehouseTracked = false
					};
					// The item is saved before the branch UPDATE because that statement finds the
					// row by its code, which must already exist.
					item.Save();
					// Set branch to 0 so item is visible to all branches
					DatabaseContext.ExecuteCommandNonQuery("UPDATE StkItem SET StkItem_iBranchID = 0 WHERE Code = 'SDK' ");
				}
				catch (Exception ex)
				{
					Log($"Failed to create [SDK] item code [{ex.Message}]", Color.Red);
				}
			}

			Log("Importing Documents...", Color.Black);

			// Each list holds distinct keys in first-seen order, and documents are created in that
			// order.
			var customerDocuments = new List<string>();
			var supplierDocuments = new List<string>();

			if (dtMain == null)
			{
				MessageBoxShow("Please select a valid file to import documents from", Text, MessageBoxButtons.OK, MessageBoxIcon.Hand, blnScheduledRun);
				return;
			}
			// A row's key is column 3 and column 4 upper-cased and joined by "||", so a1 and b2
			// give A1||B2, and rows that differ only in case share one document. Types 0, 1, 4 and
			// 6 go to the customer list and types 2, 3 and 5 to the supplier list; rows of any
			// other type are never imported.
			foreach (DataRow row in dtMain.Rows)
			{
				string doctype = row[0].ToString();
				if (customerDocuments.Contains(row[3].ToString().ToUpper() + "||" + row[4].ToString().ToUpper()) == false)
				{
					if (doctype == "0" || doctype == "1" || doctype == "4" || doctype == "6")
					{
						customerDocuments.Add(row[3].ToString().ToUpper() + "||" + row[4].ToString().ToUpper());
					}
				}
				if (supplierDocuments.Contains(row[3].ToString().ToUpper() + "||" + row[4].ToString().ToUpper()) == false)
				{
					if (doctype == "2" || doctype == "3" || doctype == "5")
					{
						supplierDocuments.Add(row[3].ToString().ToUpper() + "||" + row[4].ToString().ToUpper());
					}
				}
			}
			txtDocumentCount.Text = customerDocuments.Count.ToString();
			progressBar.Minimum = 0;
			progressBar.Value = 0;
			// Maximum is the total row count of the sheet because detail lines in both passes
			// advance the same bar.
			progressBar.Maximum = dtMain.Rows.Count;

			Log($"Importing [{customerDocuments.Count}] Customer Documents...", Color.Blue);
			// Shared by both passes; each failing document adds one.
			int errorCount = 0;

			for (int i = 0; i < customerDocuments.Count; i++)
			{
				try
				{
					// Per-document line counter, shown on the form next to the group's line total.
					int formStepCount = 0;
					txtDocumentNo.Text = (i + 1).ToString();
					txtLineNo.Text = formStepCount.ToString();


					// Fetches the rows that share this key. A null result returns from
					// ImportDocuments at once, so any remaining documents and the final error
					// check are not reached.
					DataRow[] rows = this.SelectDocumentRows(customerDocuments[i], blnScheduledRun);
					if (rows == null)
						return;

					// The header values are copied into locals so that blank ones can be replaced
					// with defaults below.
					DocumentHeader header = ReadDocumentHeader(rows);
					string docType = header.DocType;
					string docState = header.DocState;
					string generateDocNumber = header.GenerateDocNumber;
					string docNumber = header.DocNumber;
					string accountCode = header.accountCode;
					string description = header.description;
					string documentDate = header.DocumentDate;
					string taxInclusive = header.taxInclusive;

					string tbAddress1 = header.Address1;
					string tbAddress2 = header.Address2;
					string tbAddress3 = header.Address3;
					string tbAddress4 = header.Address4;
					string tbAddress5 = header.Address5;
					string tbAddress6 = header.Address6;

					string tbpAddress1 = header.PAddress1;
					string tbpAddress2 = header.PAddress2;
					string tbpAddress3 = header.PAddress3;
					string tbpAddress4 = header.PAddress4;
					string tbpAddress5 = header.PAddress5;
					string tbpAddress6 = header.PAddress6;

					string headerRepCode = header.headerRepCode;
					string headerProjectCode = header.headerProjectCode;

					string orderNumber = header.orderNumber;
					string externalOrderNumber = header.ExtOrderNumber;

					string taxNumber = header.taxNumber;
					string exchangeRate = header.ExRate;
					string orderStatus = header.OrderStatus;

					string udfields = header.UDFs;
					string[] udffieldsArray = header.UDFfieldNameandUDFValue;

					// Read from the first row only; if a credit note is processed, this value
					// becomes its delivery note and its receivables reference.
					string extGRVNo = rows[0]["cReference2"].ToString();
					string EvolutionAgent = header.evolutionAgent;

					SetDocumentAgent(header.evolutionAgent);

					// A blank description gets a default per type code; code 6 gets Quote even
					// though it is stored as a sales order below.
					if (description.Trim() == string.Empty)
					{
						switch (docType)
						{
							case "0":
								description = "Invoice";
								break;
							case "1":
								description = "Credit Note";
								break;
							case "4":
								description = "Sales Order";
								break;
							case "6":
								description = "Quote";
								break;
						}
					}

					Log("Creating Document Header...", Color.Gray);
					if (orderNumber.Trim() == "")
					{
						Log("Document: [" + docNumber + "] Account: [" + accountCode + "]", Color.Gray);
					}
					else
					{
						Log("Document: [" + docNumber + "] Account: [" + accountCode + "] Order Num: [" + orderNumber + "]", Color.Gray);
					}
					// An order with this number already exists but is still open, so add the lines
					// to it instead of creating a duplicate order with the same number.
					int existingOrderID = generateDocNumber == "0" && orderNumber.Trim() != "" ? FindExistingOpenOrderID(orderNumber, docType) : 0;
					// The existing order is reopened when one was found, otherwise a new one is
					// started; in both cases every header field below is set again.
					SalesOrder SO = existingOrderID > 0 ? new SalesOrder(existingOrderID) : new SalesOrder();
					if (existingOrderID > 0)
					{
						Log($"Order Number [{orderNumber}] matches an existing open order [{existingOrderID}] - adding lines to it instead of creating a new one.", Color.Gray);
					}
					// The currency and address fallbacks below read from this customer, so it has
					// to be set first.
					SO.Customer = Customer.GetByCode(accountCode);

					// A blank status leaves the status as it is; a non-blank one is looked up by
					// its description text.
					if (orderStatus.Trim() != string.Empty)
						SO.OrderStatusID = OrderStatus.Find("StatusDescrip = '" + EscapeSqlLiteral(orderStatus) + "'");

					// Only foreign-currency accounts take the rate. A blank or non-numeric rate
					// makes double.Parse throw, and the document is counted as an error.
					if (SO.Customer.IsForeignCurrencyAccount)
						SO.ExchangeRate = double.Parse(exchangeRate);

					if (tbAddress1.Trim() == string.Empty && tbAddress2.Trim() == string.Empty && tbAddress3.Trim() == string.Empty && tbAddress4.Trim() == string.Empty && tbAddress5.Trim() == string.Empty)
					{
						tbAddress1 = SO.Customer.PhysicalAddress.Line1;
						tbAddress2 = SO.Customer.PhysicalAddress.Line2;
						tbAddress3 = SO.Customer.PhysicalAddress.Line3;
						tbAddress4 = SO.Customer.PhysicalAddress.Line4;
						tbAddress5 = SO.Customer.PhysicalAddress.Line5;

					}
					SO.RawFieldData["Address1"] = tbAddress1;
					SO.RawFieldData["Address2"] = tbAddress2;
					SO.RawFieldData["Address3"] = tbAddress3;
					SO.RawFieldData["Address4"] = tbAddress4;
					SO.RawFieldData["Address5"] = tbAddress5;
					SO.RawFieldData["Address6"] = tbAddress6;

					// The same all-blank rule applies to the postal address.
					if (tbpAddress1.Trim() == string.Empty && tbpAddress2.Trim() == string.Empty && tbpAddress3.Trim() == string.Empty && tbpAddress4.Trim() == string.Empty && tbpAddress5.Trim() == string.Empty)
					{
						tbpAddress1 = SO.Customer.PostalAddress.Line1;
						tbpAddress2 = SO.Customer.PostalAddress.Line2;
						tbpAddress3 = SO.Customer.PostalAddress.Line3;
						tbpAddress4 = SO.Customer.PostalAddress.Line4;
						tbpAddress5 = SO.Customer.PostalAddress.Line5;
					}
					SO.RawFieldData["PAddress1"] = tbpAddress1;
					SO.RawFieldData["PAddress2"] = tbpAddress2;
					SO.RawFieldData["PAddress3"] = tbpAddress3;
					SO.RawFieldData["PAddress4"] = tbpAddress4;
					SO.RawFieldData["PAddress5"] = tbpAddress5;
					SO.RawFieldData["PAddress6"] = tbpAddress6;

					// A GenerateDocNumber value of "0" uses the sheet's order and invoice numbers
					// as given. Any other value builds both numbers through GenOrderNo, using the
					// header's agent or the current agent when none is named.
					if (generateDocNumber == "0")
					{
						SO.OrderNo = orderNumber;
						SO.RawFieldData["InvNumber"] = docNumber;
					}
					else
					{
						Agent agent = !string.IsNullOrEmpty(EvolutionAgent) ? new Agent(EvolutionAgent) : DatabaseContext.CurrentAgent;
						SO.OrderNo = GenOrderNo(SO, DocSubTypes.Document, agent, orderNumber);
						SO.RawFieldData["InvNumber"] = GenOrderNo(SO, DocSubTypes.Invoice, agent, docNumber);
					}
					// Code 0 keeps the new order's default DocType; codes 1, 4 and 6 are written
					// to the raw field.
					if (int.Parse(docType) != 0)
						SO.RawFieldData["DocType"] = int.Parse(docType);

					// A quote is stored as DocType 4 with DocState 2 and the fixed order number
					// Quote, which replaces any number set above.
					if (int.Parse(docType) == 6)
					{
						SO.RawFieldData["DocType"] = 4;
						SO.RawFieldData["DocState"] = 2;
						SO.OrderNo = "Quote";
					}

					SO.Description = description;
					SO.OrderDate = header.OrderDate;
					// Quotes use the order date as their invoice date; all other types take the
					// header's invoice date.
					SO.InvoiceDate = int.Parse(docType) == 6 ? header.OrderDate : header.InvoiceDate;
					SO.DeliveryDate = header.DeliveryDate;
					SO.DueDate = header.DueDate;
					
					SO.TaxMode = (taxInclusive == "1") ? TaxMode.Inclusive : TaxMode.Exclusive;

					// Header rep code mapping
					SO.Representative = SalesRepresentative.GetByCode(headerRepCode);

					// The header project is resolved from the header code alone; a result of 0 or
					// less leaves the project unset.
					int projectID = ResolveProjectID(headerProjectCode, "");
					if (projectID > 0)
                    {
						SO.ProjectID = projectID;
                    }

					// Keeps only the first 20 characters, so a 25-character value loses its last
					// 5.
					if (externalOrderNumber.Length > 20)
						externalOrderNumber = externalOrderNumber.Substring(0, 20);

					SO.ExternalOrderNo = externalOrderNumber;

					SO.TaxNumber = taxNumber;

					// Store the order number mapping for this file.
					SaveFileOrderMapping(file, orderNumber, SO.OrderNo, rows);

					// The header is saved before any lines are added; the lines are stored by the
					// second Save after the loop.
					SO.Save();

					foreach (DataRow line in rows)
					{
						txtLineCount.Text = rows.Length.ToString();
						formStepCount += 1;
						txtLineNo.Text = formStepCount.ToString();

						// The bar advances only while it is below Maximum.
						if (progressBar.Value + 1 <= progressBar.Maximum)
							progressBar.Value = progressBar.Value + 1;
						else
							ConvertDataRowToDataTable(line);
						Application.DoEvents();

						// Line fields are read by column position (29 to 43, with 39 unused) and
						// two by column name, so the sheet's columns must stay in this order.
						string documentStockCode = line[30].ToString();
						string documentStockDescription = line[31].ToString();
						string documentWarehouse = line[29].ToString();
						string documentQuantity = line[32].ToString();
						string documentUnitCost = line[38].ToString();
						string documentDiscount = line[34].ToString();
						string documentTax = line[35].ToString();
						string documentJobCode = line[36].ToString();
						string documentNote = line[37].ToString();
						string documentUnitPrice = line[33].ToString();
						string lineModule = line[40].ToString();
						// A blank flag counts as a stock line; any value other than "0" makes it a
						// GL line.
						if (lineModule == string.Empty)
							lineModule = "0";

						string documentLot = line[41].ToString();
						// Serial numbers and line user fields are both lists separated by ';'.
						string[] documentSerialNumbers = line[42].ToString().Split(new char[] { ';' });
						string UDFs = line[43].ToString();
						string[] UDFsArray = UDFs.Split(new char[] { ';' });
						string lineRepCode = line["Line Rep Code"].ToString();
						string lineProjectCode = line["Line Project Code"].ToString();
						OrderDetail orderDetailLine = new OrderDetail();

						// The tax type is resolved once per line from the tax cell, the document
						// type, the line kind, the code and the account; a null result leaves
						// TaxType unset further down.
						TaxRate evoTaxType = ResolveTaxRate(documentTax, docType, lineModule, documentStockCode, SO.AccountID);

						if (lineModule == "0")
						{
							Log("Adding line with Item Code: [" + documentStockCode + "]", Color.Gray);
							// A stock line takes its item from the code, and a blank description
							// falls back to the item's description.
							orderDetailLine.InventoryItem = new InventoryItem(documentStockCode);

							if (documentStockDescription.Trim() == string.Empty)
								documentStockDescription = orderDetailLine.InventoryItem.Description;
						}
						else
						{
							Log("Adding line with GL Account: [" + documentStockCode + "]", Color.Gray);
							// GL lines carry the shared SDK service item and are added to the
							// document here, before their other fields are set. A failure in Add
							// is shown and rethrown, so the document fails and is counted.
							orderDetailLine.InventoryItem = new InventoryItem("SDK");
							try
							{
								orderDetailLine.TaxMode = (taxInclusive == "1") ? TaxMode.Inclusive : TaxMode.Exclusive;
								SO.Detail.Add(orderDetailLine);
							}
							catch (Exception ex)
							{
								MessageBoxShow(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Hand, blnScheduledRun);
								throw;
							}
							// The GL account's description is the fallback when the sheet gives
							// none.
							orderDetailLine.GLAccount = GLAccount.GetByCode(documentStockCode);

							if (documentStockDescription.Trim() == string.Empty)
								documentStockDescription = orderDetailLine.GLAccount.Description;
						}

						orderDetailLine.Description = documentStockDescription;

						// Warehouse code mapping
						if (documentWarehouse != string.Empty)
							orderDetailLine.Warehouse = Warehouse.GetByCode(documentWarehouse);

						// Both codes are passed so that the line code can take part in the result.
						// The only exception swallowed is the company setting that allows projects
						// per document only; any other error fails the whole document.
						try
						{
							int projectIDLine = ResolveProjectID(headerProjectCode, lineProjectCode);

							if (projectIDLine > 0)
							{
								orderDetailLine.ProjectID = projectIDLine;
							}
						}
						catch (Exception e)
						{
							if (e.Message != "Cannot set project per line when company defaults are setup to post project per document")
								throw;
						}

						// Serial numbers only apply to stock lines.
						if (lineModule == "0")
						{
							// Blank entries are dropped, so S1;;S2 adds S1 and S2.
							foreach (var serialNumber in documentSerialNumbers)
							{
								if (serialNumber.Trim() != string.Empty)
									orderDetailLine.SerialNumbers.Add(serialNumber);
							}
						}

						// The quantity must parse as a number. ToProcess is set to the full
						// quantity when maximum confirmation was chosen or the header state is not
						// "0"; otherwise the SDK default is left.
						orderDetailLine.Quantity = double.Parse(documentQuantity);
						if (confirmMaximum || docState != "0")
						{
							orderDetailLine.ToProcess = double.Parse(documentQuantity);
						}

						// Tax mapping
						if (evoTaxType != null)
						{
							orderDetailLine.TaxType = evoTaxType;
						}

						// A blank cost falls back to the item's unit cost for stock lines,
						// replaced by the warehouse cost when the item is warehouse-tracked and a
						// warehouse is set; GL lines use 0.
						if (documentUnitCost.Trim() == string.Empty)
						{
							if (lineModule == "0")
							{
								documentUnitCost = orderDetailLine.InventoryItem.UnitCost.ToString();
								if (orderDetailLine.InventoryItem.IsWarehouseTracked)
								{
									if (orderDetailLine.Warehouse != null)
									{
										WarehouseContext warehouseContext = new WarehouseContext(orderDetailLine.InventoryItem, orderDetailLine.Warehouse);
										documentUnitCost = warehouseContext.UnitCost.ToString();
									}
								}
							}
							else
							{
								documentUnitCost = "0";
							}
						}

						// A blank price falls back to the item's default selling price for stock
						// lines and to 0 for GL lines.
						if (documentUnitPrice.Trim() == "")
						{
							if (lineModule == "0")
							{
								documentUnitPrice = orderDetailLine.InventoryItem.DefaultSellingPrice.ToString();
							}
							else
							{
								documentUnitPrice = "0";
							}
						}

						// A blank discount means 0 percent.
						if (documentDiscount.Trim() == "")
							documentDiscount = "0";

						orderDetailLine.DiscountPercent = double.Parse(documentDiscount);
						orderDetailLine.TaxMode = (taxInclusive == "1") ? TaxMode.Inclusive : TaxMode.Exclusive;

						// Sales orders and quotes carry no cost price; invoices, credit notes and
						// any other code keep both price and cost.
						switch (docType)
						{
							case "0":
								orderDetailLine.UnitSellingPrice = double.Parse(documentUnitPrice);
								orderDetailLine.UnitCostPrice = double.Parse(documentUnitCost);
								break;
							case "1":
								orderDetailLine.UnitSellingPrice = double.Parse(documentUnitPrice);
								orderDetailLine.UnitCostPrice = double.Parse(documentUnitCost);
								break;
							case "4":
							case "6":
								orderDetailLine.UnitSellingPrice = double.Parse(documentUnitPrice);
								orderDetailLine.UnitCostPrice = 0;
								break;
							default:
								orderDetailLine.UnitSellingPrice = double.Parse(documentUnitPrice);
								orderDetailLine.UnitCostPrice = double.Parse(documentUnitCost);
								break;

						}

						// The job is looked up by code and the lot by description; only an ID
						// above 0 is assigned, so a blank or unknown value leaves the line without
						// one.
						int jobID = JobCard.Find("cJobCode = '" + EscapeSqlLiteral(documentJobCode) + "'");

						if (jobID > 0)
						{
							orderDetailLine.JobID = jobID;
						}

						orderDetailLine.Note = documentNote;

						int lot = Lot.Find("cLotDescription = '" + EscapeSqlLiteral(documentLot) + "'");

						if (lot > 0)
						{
							orderDetailLine.Lot = new Lot(lot);
						}

						// Each ';' entry must be name=value. An entry without '=' throws and fails
						// the document, and so does the empty entry left by a trailing ';'. A
						// value that holds a second '=' is cut there, so a=b=c stores b under a.
						if (UDFs.Trim() != string.Empty)
						{
							foreach (string UDF in UDFsArray)
							{
								string fieldName = UDF.Split('=')[0];
								string fieldValue = UDF.Split('=')[1];

								orderDetailLine.UserFields[fieldName] = fieldValue;
							}
						}

						// When both codes are blank, the line keeps its default representative.
						if (lineRepCode != "" || headerRepCode != "")
						{
							// If the rep was provided set it, otherwise the header one will be mapped.
							orderDetailLine.Representative = lineRepCode != "" ? new SalesRepresentative(lineRepCode) : new SalesRepresentative(headerRepCode);
						}

						// GL lines were added above; stock lines are added here.
						if (lineModule == "0")
						{
							SO.Detail.Add(orderDetailLine);
						}
					}

					// This second save stores the lines added in the loop.
					SO.Save();

					// With auto numbering on, the stored invoice number is overwritten by direct
					// SQL after the save: with a GenOrderNo result when the header names an agent,
					// else with the number already on the document (the sheet's or the generated one).
					if (Defaults.Inventory.AutoNumbering.IsEnabled)
					{
						string nextInvoiceNumber = !string.IsNullOrEmpty(EvolutionAgent) ? GenOrderNo(SO, DocSubTypes.Invoice, new Agent(EvolutionAgent), docNumber) : SO.RawFieldData["InvNumber"].ToString();
						DatabaseContext.ExecuteCommandNonQuery($"UPDATE InvNum SET InvNumber = '{EscapeSqlLiteral(nextInvoiceNumber)}' WHERE AutoIndex = {SO.LongID} ");
					}

					Log("Document Date: [" + documentDate + "]", Color.Gray);
					Log($"Document Saved... with ID: [{SO.LongID}]", Color.Green);

					// From version 9 on, header user fields are written by document ID; older
					// versions set them on the object, which needs another Save.
					if (udfields.Trim() != string.Empty)
					{
						if (EvolutionVersion >= 9)
						{
							ApplyHeaderUDFsV9Plus(SO.LongID, udffieldsArray);
						}
						else
						{
							ApplyLegacyHeaderUDFs(SO, udffieldsArray);
							SO.Save();
						}
					}

					// resultID is the document whose stale user fields are cleaned at the end; it
					// changes only when a credit note is processed.
					long resultID = SO.LongID;
					// Quotes are never processed. They drop to the else branch, which has no case
					// for them, so they stay as saved.
					if (process && docType != "6")
					{
						Log("Processing Document...", Color.Gray);

						switch (docType)
						{
							case "0":
								// The document is saved once more before processing.
								SO.Save();
								// Re-apply v9+ header UDFs after every SDK call.
								if (EvolutionVersion >= 9 && udfields.Trim() != string.Empty)
									ApplyHeaderUDFsV9Plus(SO.LongID, udffieldsArray);
								try
								{
									// Capture the invoice number before processing.
									string capturedInvoiceNumber = SO.RawFieldData["InvNumber"].ToString();

									// The helper gets the invoice number captured before
									// processing and both Process forms, one without a number and
									// one taking a number.
									ProcessDocument(
										SO.Customer,
										capturedInvoiceNumber,
										() => { return SO.Process(); },
										number => { return SO.Process(number); });
									Log(SO.RawFieldData["InvNumber"].ToString(), Color.Black);

									if (EvolutionVersion >= 9 && udfields.Trim() != string.Empty)
										ApplyHeaderUDFsV9Plus(SO.LongID, udffieldsArray);
								}
								catch (Exception e)
								{
									Log(e.Message, Color.Red);
								}
								// These updates sit after the try block, so they run even when
								// processing threw. They set the document to invoice type and
								// re-tag the stock and receivables postings as 'Inv'. GL rows are
								// moved from 'OInv' only where their reference equals the current
								// invoice number.
								DatabaseContext.ExecuteCommandScalar("update InvNum set DocType = 0 where AutoIndex = " + SO.LongID.ToString());
								DatabaseContext.ExecuteCommandScalar("update PostST set [Id] = 'Inv' WHERE InvNumKey = " + SO.LongID.ToString());
								DatabaseContext.ExecuteCommandScalar("update PostGL set [Id] = 'Inv' WHERE [Id] = 'OInv' AND Reference = '" + EscapeSqlLiteral(SO.RawFieldData["InvNumber"]?.ToString()) + "' ");
								DatabaseContext.ExecuteCommandScalar("update PostAR set [Id] = 'Inv' WHERE InvNumKey = " + SO.LongID.ToString());
								break;

							case "1":
								try
								{
									// The saved order is reopened as a credit note by the same ID.
									// With auto numbering on, its number is rewritten; it is then
									// saved and reloaded so that later calls use the stored
									// record.
									var creditnote = new CreditNote(SO.ID);

									if (Defaults.Inventory.AutoNumbering.IsEnabled)
									{
										string nextNumber = !string.IsNullOrEmpty(EvolutionAgent) ? GenOrderNo(creditnote, DocSubTypes.Invoice, new Agent(EvolutionAgent), docNumber) : SO.RawFieldData["InvNumber"].ToString();
										DatabaseContext.ExecuteCommandNonQuery($"UPDATE InvNum SET InvNumber = '{EscapeSqlLiteral(nextNumber)}' WHERE AutoIndex = {creditnote.LongID} ");
									}

									creditnote.Save();
									creditnote = new CreditNote(SO.ID);
									// The final user-field cleanup now targets the credit note.
									resultID = creditnote.LongID;
									string capturedInvoiceNumberCN = SO.RawFieldData["InvNumber"].ToString();
									ProcessDocument(
										creditnote.Customer,
										capturedInvoiceNumberCN,
										() => { return creditnote.Process(); },
										number => { return creditnote.Process(number); });
									// v9+ header UDFs re-applied after every SDK call - see DocType "0".
									if (EvolutionVersion >= 9 && udfields.Trim() != string.Empty)
										ApplyHeaderUDFsV9Plus(creditnote.LongID, udffieldsArray);
									// One command carries two UPDATEs: the first row's cReference2
									// value becomes the credit note's delivery note and the
									// reference on its receivables postings.
									DatabaseContext.ExecuteCommandScalar($"UPDATE InvNum SET DeliveryNote = '{EscapeSqlLiteral(extGRVNo)}' WHERE AutoIndex = {creditnote.LongID} " + $"UPDATE PostAR SET cReference2 = '{EscapeSqlLiteral(extGRVNo)}' WHERE InvNumKey = {creditnote.LongID} ");
								}
								catch (Exception e)
								{
									Log(e.Message, Color.Red);
								}
								break;

							case "4":
								try
								{
									// Sales orders go through the same helper as invoices, but no
									// SQL re-tagging follows.
									string capturedInvoiceNumberSO = SO.RawFieldData["InvNumber"].ToString();
									ProcessDocument(
										SO.Customer,
										capturedInvoiceNumberSO,
										() => { return SO.Process(); },
										number => { return SO.Process(number); });

									if (EvolutionVersion >= 9 && udfields.Trim() != string.Empty)
										ApplyHeaderUDFsV9Plus(SO.LongID, udffieldsArray);
								}
								catch (Exception e)
								{
									Log(e.Message, Color.Red);
								}
								break;
						}

						// The logged number is read back from InvNum, so it shows what processing
						// and the SQL updates left.
						if (SO != null && SO.LongID > 0)
						{
							string invoiceNumber = DatabaseContext.ExecuteCommandScalar("SELECT InvNumber FROM InvNum WHERE AutoIndex = " + SO.LongID.ToString()).ToString();
							Log("Document Processed with invoice number: [" + invoiceNumber + "]", Color.Green);
						}
					}
					else
					{
						// Without processing, only the DocType column is set: 0 for invoices and 1
						// for credit notes.
						switch (docType)
						{
							case "0":
								Log("Updating document type to invoice", Color.Gray);
								DatabaseContext.ExecuteCommandScalar("update InvNum set DocType = 0 where AutoIndex = " + SO.LongID.ToString());
								break;
							case "1":
								Log("Updating document type to credit note", Color.Gray);
								DatabaseContext.ExecuteCommandScalar("update InvNum set DocType = 1 where AutoIndex = " + SO.LongID.ToString());
								break;
							case "4":
								// SO is created with DocType=4 (sales order) - no change needed.
								Log("Updating document type to sales order (not needed)", Color.Gray);
								break;
						}
					}

					// This runs for every document that has header user fields, processed or not,
					// against resultID.
					if (EvolutionVersion >= 9 && udfields.Trim() != string.Empty)
						CleanupStaleHeaderUDFs(resultID, udffieldsArray);
				}
				catch (Exception exception)
				{
					// A failing document is logged and counted and the loop moves on; anything
					// already saved for it is not undone here.
					Log(exception.Message, Color.Red);
					errorCount += 1;
				}
				// A blank log line separates documents.
				Log("", Color.White);
			}

			Log($"Importing [{supplierDocuments.Count}] Supplier Documents...", Color.Blue);
			// The supplier pass follows the customer pass using PurchaseOrder; the comments below
			// note where it differs.
			for (int i = 0; i < supplierDocuments.Count; i++)
			{
				try
				{
					int formStepCount = 0;
					txtDocumentNo.Text = (i + 1).ToString();
					txtLineNo.Text = formStepCount.ToString();


					DataRow[] rows = this.SelectDocumentRows(supplierDocuments[i], blnScheduledRun);
					if (rows == null)
						return;

					DocumentHeader header = ReadDocumentHeader(rows);
					string docType = header.DocType;
					string generateDocNumber = header.GenerateDocNumber;
					string docNumber = header.DocNumber;
					string accountCode = header.accountCode;
					string description = header.description;
					string documentDate = header.DocumentDate;
					string taxInclusive = header.taxInclusive;

					string tbAddress1 = header.Address1;
					string tbAddress2 = header.Address2;
					string tbAddress3 = header.Address3;
					string tbAddress4 = header.Address4;
					string tbAddress5 = header.Address5;
					string tbAddress6 = header.Address6;

					string tbpAddress1 = header.PAddress1;
					string tbpAddress2 = header.PAddress2;
					string tbpAddress3 = header.PAddress3;
					string tbpAddress4 = header.PAddress4;
					string tbpAddress5 = header.PAddress5;
					string tbpAddress6 = header.PAddress6;

					string headerRepCode = header.headerRepCode;
					string headerProjectCode = header.headerProjectCode;

					string orderNumber = header.orderNumber;
					string externalOrderNumber = header.ExtOrderNumber;

					string taxNumber = header.taxNumber;
					string exchangeRate = header.ExRate;
					string orderStatus = header.OrderStatus;

					string udfields = header.UDFs;
					string[] udffieldsArray = header.UDFfieldNameandUDFValue;

					// The supplier invoice number is read by column name from the first row only.
					string supplierInvoiceNumber = rows[0]["Supplier Invoice No"].ToString();
					string EvolutionAgent = header.evolutionAgent;

					SetDocumentAgent(header.evolutionAgent);

					// Unlike the customer pass, a type without its own case gets Unknown.
					if (description.Trim() == string.Empty)
					{
						switch (docType)
						{
							case "2":
								description = "Goods Received Voucher";
								break;
							case "3":
								description = "Return To Supplier";
								break;
							case "5":
								description = "Purchase Order";
								break;
							default:
								description = "Unknown";
								break;
						}
					}

					Log("Creating Supplier Document Header...", Color.Gray);
					if (orderNumber.Trim() == "")
					{
						Log("Document: [" + docNumber + "] Account: [" + accountCode + "]", Color.Gray);
					}
					else
					{
						Log("Document: [" + docNumber + "] Account: [" + accountCode + "] Order Num: [" + orderNumber + "]", Color.Gray);
					}
					// An order with this number already exists but is still open, so add the lines
					// to it instead of creating a duplicate order with the same number.
					int existingSupplierOrderID = generateDocNumber == "0" && orderNumber.Trim() != "" ? FindExistingOpenOrderID(orderNumber, docType) : 0;
					PurchaseOrder PO = existingSupplierOrderID > 0 ? new PurchaseOrder(existingSupplierOrderID) : new PurchaseOrder();
					if (existingSupplierOrderID > 0)
					{
						Log($"Order Number [{orderNumber}] matches an existing open order [{existingSupplierOrderID}] - adding lines to it instead of creating a new one.", Color.Gray);
					}
					// This supplier drives the currency and address fallbacks below.
					PO.Supplier = Supplier.GetByCode(accountCode);

					if (orderStatus.Trim() != string.Empty)
						PO.OrderStatusID = OrderStatus.Find("StatusDescrip = '" + EscapeSqlLiteral(orderStatus) + "'");

					if (PO.Supplier.IsForeignCurrencyAccount)
					{
						// Unlike the customer pass, a blank rate becomes 1 instead of failing to
						// parse.
						if (exchangeRate == "")
							exchangeRate = "1";

						PO.ExchangeRate = double.Parse(exchangeRate);
					}

					if (tbAddress1.Trim() == string.Empty && tbAddress2.Trim() == string.Empty && tbAddress3.Trim() == string.Empty && tbAddress4.Trim() == string.Empty && tbAddress5.Trim() == string.Empty)
					{
						tbAddress1 = PO.Supplier.PhysicalAddress.Line1;
						tbAddress2 = PO.Supplier.PhysicalAddress.Line2;
						tbAddress3 = PO.Supplier.PhysicalAddress.Line3;
						tbAddress4 = PO.Supplier.PhysicalAddress.Line4;
						tbAddress5 = PO.Supplier.PhysicalAddress.Line5;

					}
					PO.RawFieldData["Address1"] = tbAddress1;
					PO.RawFieldData["Address2"] = tbAddress2;
					PO.RawFieldData["Address3"] = tbAddress3;
					PO.RawFieldData["Address4"] = tbAddress4;
					PO.RawFieldData["Address5"] = tbAddress5;
					PO.RawFieldData["Address6"] = tbAddress6;

					if (tbpAddress1.Trim() == string.Empty && tbpAddress2.Trim() == string.Empty && tbpAddress3.Trim() == string.Empty && tbpAddress4.Trim() == string.Empty && tbpAddress5.Trim() == string.Empty)
					{
						tbpAddress1 = PO.Supplier.PostalAddress.Line1;
						tbpAddress2 = PO.Supplier.PostalAddress.Line2;
						tbpAddress3 = PO.Supplier.PostalAddress.Line3;
						tbpAddress4 = PO.Supplier.PostalAddress.Line4;
						tbpAddress5 = PO.Supplier.PostalAddress.Line5;
					}
					PO.RawFieldData["PAddress1"] = tbpAddress1;
					PO.RawFieldData["PAddress2"] = tbpAddress2;
					PO.RawFieldData["PAddress3"] = tbpAddress3;
					PO.RawFieldData["PAddress4"] = tbpAddress4;
					PO.RawFieldData["PAddress5"] = tbpAddress5;
					PO.RawFieldData["PAddress6"] = tbpAddress6;

					if (generateDocNumber == "0")
					{
						PO.OrderNo = orderNumber;
						PO.RawFieldData["InvNumber"] = docNumber;
					}
					else
					{
						Agent agent = !string.IsNullOrEmpty(EvolutionAgent) ? new Agent(EvolutionAgent) : DatabaseContext.CurrentAgent;
						PO.OrderNo = GenOrderNo(PO, DocSubTypes.Document, agent, orderNumber);
						PO.RawFieldData["InvNumber"] = GenOrderNo(PO, DocSubTypes.Invoice, agent, docNumber);
					}

					// Code 2 keeps the purchase order's default DocType; codes 3 and 5 are written
					// to the raw field.
					if (int.Parse(docType) != 2)
						PO.RawFieldData["DocType"] = int.Parse(docType);

					PO.Description = description;
					// The order date is parsed from the raw date text with DateFormat, and text in
					// any other format throws and fails the document. The invoice date comes from
					// the header's GRV date instead.
					DateTime orderDate = DateTime.ParseExact(documentDate, DateFormat, CultureInfo.InvariantCulture);
					PO.InvoiceDate = header.GRVDate;
					PO.OrderDate = orderDate;
					PO.DeliveryDate = header.DeliveryDate;
					PO.DueDate = header.DueDate;
					PO.SupplierInvoiceNo = supplierInvoiceNumber;
					PO.TaxMode = (taxInclusive == "1") ? TaxMode.Inclusive : TaxMode.Exclusive;

					int projectID = ResolveProjectID(headerProjectCode, "");
					if (projectID > 0)
					{
						PO.ProjectID = projectID;
					}

					PO.ExternalOrderNo = externalOrderNumber;

					PO.TaxNumber = taxNumber;

					// Store the order number mapping for this file.
					SaveFileOrderMapping(file, orderNumber, PO.OrderNo, rows);

					// The header is saved and its user fields applied before any line exists; from
					// version 9 on, they are written again after the final save.
					PO.Save();

					if (udfields.Trim() != string.Empty)
					{
						if (EvolutionVersion >= 9)
						{
							ApplyHeaderUDFsV9Plus(PO.LongID, udffieldsArray);
						}
						else
						{
							ApplyLegacyHeaderUDFs(PO, udffieldsArray);
							PO.Save();
						}
					}

					foreach (DataRow line in rows)
					{
						txtLineCount.Text = rows.Length.ToString();
						formStepCount += 1;
						txtLineNo.Text = formStepCount.ToString();

						progressBar.Value = progressBar.Value + 1;
						Application.DoEvents();

						// Same column layout as customer lines, but the unit price column is never
						// read, because cost is used as the selling price too.
						string documentStockCode = line[30].ToString();
						string documentStockDescription = line[31].ToString();
						string documentWarehouse = line[29].ToString();
						string documentQuantity = line[32].ToString();
						string documentDiscount = line[34].ToString();
						string documentTax = line[35].ToString();
						string documentJobCode = line[36].ToString();
						string documentNote = line[37].ToString();
						string documentUnitCost = line[38].ToString();
						string lineModule = line[40].ToString();

						if (lineModule == string.Empty)
							lineModule = "0";

						string documentLot = line[41].ToString();
						string[] documentSerialNumbers = line[42].ToString().Split(new char[] { ';' });
						string UDFs = line[43].ToString();
						string[] UDFsArray = UDFs.Split(new char[] { ';' });
						string lineRepCode = line["Line Rep Code"].ToString();
						string lineProjectCode = line["Line Project Code"].ToString();
						OrderDetail orderDetailLine = new OrderDetail();

						TaxRate evoTaxType = ResolveTaxRate(documentTax, docType, lineModule, documentStockCode, PO.AccountID);

						try
						{
							int projectIDLine = ResolveProjectID(headerProjectCode, lineProjectCode);

							if (projectIDLine > 0)
							{
								orderDetailLine.ProjectID = projectIDLine;
							}
						}
						catch (Exception e)
						{
							if (e.Message != "Cannot set project per line when company defaults are setup to post project per document")
								throw;
						}

						orderDetailLine.TaxMode = (taxInclusive == "1") ? TaxMode.Inclusive : TaxMode.Exclusive;

						// Every supplier line, stock or GL, is added to the order before its item,
						// account and amounts are set.
						PO.Detail.Add(orderDetailLine);

						if (lineModule == "0")
						{
							Log("Adding line with Item Code: [" + documentStockCode + "]", Color.Gray);
							orderDetailLine.InventoryItem = InventoryItem.GetByCode(documentStockCode);

							if (documentStockDescription.Trim() == string.Empty)
								documentStockDescription = orderDetailLine.InventoryItem.Description;
						}
						else
						{
							Log("Adding line with GL Account: [" + documentStockCode + "]", Color.Gray);
							// A GL line sets the account as its override stock account and also as
							// its GL account; a failure in the second assignment is ignored. The
							// override account's description is the fallback description.
							orderDetailLine.OverrideStockAccount = GLAccount.GetByCode(documentStockCode);

							if (documentStockDescription.Trim() == string.Empty)
								documentStockDescription = orderDetailLine.OverrideStockAccount.Description;

							orderDetailLine.InventoryItem = new InventoryItem("SDK");
							try
							{
								orderDetailLine.GLAccount = GLAccount.GetByCode(documentStockCode);
							}
							catch
							{
							}
						}


						orderDetailLine.Description = documentStockDescription;

						// Warehouse code mapping
						if (documentWarehouse != string.Empty)
							orderDetailLine.Warehouse = Warehouse.GetByCode(documentWarehouse);

						if (lineModule == "0")
						{
							foreach (var serialNumber in documentSerialNumbers)
							{
								if (serialNumber.Trim() != string.Empty)
									orderDetailLine.SerialNumbers.Add(serialNumber);
							}
						}

						orderDetailLine.Quantity = double.Parse(documentQuantity);
						// Only confirmMaximum sets ToProcess here; the header state is not
						// checked.
						if (confirmMaximum)
						{
							orderDetailLine.ToProcess = double.Parse(documentQuantity);
						}

						// Tax mapping
						if (evoTaxType != null)
						{
							orderDetailLine.TaxType = evoTaxType;
						}

						orderDetailLine.DiscountPercent = (documentDiscount.Trim() == "") ? 0 : double.Parse(documentDiscount);

						int jobID = JobCard.Find("cJobCode = '" + EscapeSqlLiteral(documentJobCode) + "'");

						if (jobID > 0)
						{
							orderDetailLine.JobID = jobID;
						}

						orderDetailLine.Note = documentNote;

						// A blank cost falls back to the line item's cost, using the warehouse
						// cost when the item is tracked and a warehouse is set; for GL lines this
						// is the SDK service item's cost.
						if (documentUnitCost.Trim() == string.Empty)
						{
							documentUnitCost = orderDetailLine.InventoryItem.UnitCost.ToString();
							if (orderDetailLine.InventoryItem.IsWarehouseTracked)
							{
								if (orderDetailLine.Warehouse != null)
								{
									WarehouseContext warehouseContext = new WarehouseContext(orderDetailLine.InventoryItem, orderDetailLine.Warehouse);
									documentUnitCost = warehouseContext.UnitCost.ToString();
								}
							}
						}

						orderDetailLine.UnitCostPrice = double.Parse(documentUnitCost);
						// Purchase documents use the one cost value for both prices.
						orderDetailLine.UnitSellingPrice = double.Parse(documentUnitCost);

						int lot = Lot.Find("cLotDescription = '" + EscapeSqlLiteral(documentLot) + "'");

						if (lot > 0)
						{
							orderDetailLine.Lot = new Lot(lot);
						}

						if (UDFs.Trim() != string.Empty)
						{
							foreach (string UDF in UDFsArray)
							{
								string fieldName = UDF.Split('=')[0];
								string fieldValue = UDF.Split('=')[1];

								orderDetailLine.UserFields[fieldName] = fieldValue;
							}
						}

						if (lineRepCode != "" || headerRepCode != "")
						{
							// If the rep was provided set it, otherwise the header one will be mapped.
							orderDetailLine.Representative = lineRepCode != "" ? new SalesRepresentative(lineRepCode) : new SalesRepresentative(headerRepCode);
						}
					}

					Log("Document Date: [" + documentDate + "]", Color.Gray);
					// Saves the header and all the lines together.
					PO.Save();

					// Re-apply v9+ header UDFs after the detail Save() above.
					if (EvolutionVersion >= 9 && udfields.Trim() != string.Empty)
						ApplyHeaderUDFsV9Plus(PO.LongID, udffieldsArray);

					long resultID = PO.LongID;
					if (process)
					{
						switch (docType)
						{
							// GRVs and purchase orders are processed only when the config setting
							// is also true; returns are processed whenever process is set.
							case "2":
								// Process supplier Doc
								if (config.ReadValue<bool>("Open File", "Process Supplier Documents"))
								{
									Log("We will be processing this GRV because you selected to process supplier documents...", Color.Gray);
									try
									{
										// An empty stored invoice number uses the Process form
										// without arguments; otherwise the number is passed in.
										string grvInvoiceNumber = PO.RawFieldData["InvNumber"].ToString();
										if (grvInvoiceNumber == string.Empty)
										{
											PO.Process();
										}
										else
										{
											PO.Process(grvInvoiceNumber);
										}
										// Re-apply v9+ header UDFs after every SDK call.
										if (EvolutionVersion >= 9 && udfields.Trim() != string.Empty)
											ReapplyHeaderUDFsAfterProcess(PO.LongID, udffieldsArray, docType);
										// These sit inside the try, so they run only when
										// processing succeeded. They set DocType 2, re-tag the
										// stock and payables postings as 'Grv', and move GL rows
										// from 'OGrv' where the reference matches.
										DatabaseContext.ExecuteCommandScalar("update InvNum set DocType = 2 where AutoIndex = " + PO.LongID.ToString());
										DatabaseContext.ExecuteCommandScalar("update PostST set [Id] = 'Grv' WHERE InvNumKey = " + PO.LongID.ToString());
										DatabaseContext.ExecuteCommandScalar("update PostGL set [Id] = 'Grv' WHERE [Id] = 'OGrv' AND Reference = '" + EscapeSqlLiteral(PO.RawFieldData["InvNumber"]?.ToString()) + "' ");
										DatabaseContext.ExecuteCommandScalar("update PostAP set [Id] = 'Grv' WHERE InvNumKey = " + PO.LongID.ToString());
										Log("GRV Processed Successfully", Color.Green);
									}
									catch (Exception e)
									{
										Log(e.Message, Color.Red);
									}
								}
								break;

							case "3":
								// Return to supplier
								ReturnToSupplier RTS = new ReturnToSupplier(PO.ID);
								RTS.Save();
								resultID = RTS.LongID;
								try
								{
									string returnInvoiceNumber = RTS.RawFieldData["InvNumber"].ToString();
									if (returnInvoiceNumber == string.Empty)
									{
										RTS.Process();
									}
									else
									{
										RTS.Process(returnInvoiceNumber);
									}
									// Re-apply v9+ header UDFs after every SDK call - see DocType "2".
									if (EvolutionVersion >= 9 && udfields.Trim() != string.Empty)
										ApplyHeaderUDFsV9Plus(RTS.LongID, udffieldsArray);
								}
								catch (Exception e)
								{
									Log(e.Message, Color.Red);
								}
								break;
							case "5":
								// Process it
								if (config.ReadValue<bool>("Open File", "Process Supplier Documents"))
								{
									Log("We will be processing this PO because you selected to process supplier documents...", Color.Gray);
									try
									{
										// Same choice of Process form as for GRVs, but no SQL
										// re-tagging follows.
										string poInvoiceNumber = PO.RawFieldData["InvNumber"].ToString();
										if (poInvoiceNumber == string.Empty)
										{
											PO.Process();
										}
										else
										{
											PO.Process(poInvoiceNumber);
										}
										if (EvolutionVersion >= 9 && udfields.Trim() != string.Empty)
											ReapplyHeaderUDFsAfterProcess(PO.LongID, udffieldsArray, docType);
										Log("PO Processed Successfully", Color.Green);
									}
									catch (Exception e)
									{
										Log(e.Message, Color.Red);
									}
								}
								break;

						}
					}

					if (EvolutionVersion >= 9 && udfields.Trim() != string.Empty)
						CleanupStaleHeaderUDFs(resultID, udffieldsArray);
				}
				catch (Exception exception)
				{
					Log(exception.Message, Color.Red);
					errorCount += 1;
				}
				Log("", Color.White);
			}
			// Runs once both passes finish, whether or not any document failed.
			cmdImport.Enabled = false;
			// Any counted failure becomes one exception for the caller, and the completion
			// messages below are skipped.
			if (errorCount > 0)
				throw new Exception($"[{errorCount}] errors occured ALL transactions will be rolled back");

			Log("Document Import Completed.", Color.Black);
			txtProgress.Text = "Import complete.";
		}
    }
}
