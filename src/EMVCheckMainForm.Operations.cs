/*
 * Runs the successive stages of a card check for the main form and records each command, response
 * and parsed tag in a MainTree that is shown in treeView1. OperationSelect must run first: it
 * fixes the RID, builds TREE and stores the tree's TVR, TSI, terminal capabilities and CVM results
 * records in form fields, which the later stages pass to their helpers. The later stages handle
 * GPO, record reading, offline data authentication, processing checks with cardholder
 * verification, and Generate AC, moving progressBar1 from 10 to 90. Static data collected while
 * reading records is kept in concat for the SDA check. The shared Global.stopRun flag is tested
 * after the calls that can set it, so that a stage can end the run early.
 */
namespace EMVCheckKNew2018
{
	using EMVCheckKNew2018.Tree;
	using EMWCheckKNew2018;
	using System.Collections.Generic;
	using System.Resources;
	using System.Windows.Forms;

	public partial class EMVCheckMainForm : Form
	{
		// метод для работы с боксом селектора приложения
		public void OperationSelect(int num, string nameReader, out selApp selAid)
		{
			// These four terminal-side records are looked up in Global.dictTableTT here and added
			// to the new tree further down. The later stages work on the entries found in the
			// tree, not on these locals.
			RecordTag tVR = Global.findElementInTable(Global.dictTableTT, "95", 0, "0000000000", 1, "Terminal Verification Results", 2);
			RecordTag tSI = Global.findElementInTable(Global.dictTableTT, "9B", 0, "0000000000", 1, "Transaction Status Information", 2);
			RecordTag tCap = Global.findElementInTable(Global.dictTableTT, "9F33", 0, "0000000000", 1, "Terminal Capablities", 2);
			RecordTag cvmR = Global.findElementInTable(Global.dictTableTT, "9F34", 0, "0000000000", 1, "Cardholder Verification Method CVM Results", 2);
			string atr;
			// openApp fills selAid and the ATR. If Global.stopRun is set afterwards, the method
			// returns before any tree exists and before selAid is read.
			this.openApp(this.cardReader, nameReader, out selAid, out atr);
			if (Global.stopRun)
			{
				return;
			}
			// The RID is the first ten hex digits of the AID. A check set up for A000000025 also
			// accepts a card whose AID starts with A000000029, because the expected RID is
			// switched here and the mismatch test below then passes.
			if ((Global.SubstringN(selAid.aid, 0, 10) != this.rid) && ((this.rid == "A000000025") && (Global.SubstringN(selAid.aid, 0, 10) == "A000000029")))
			{
				this.rid = "A000000029";
			}
			// A null rid means no card type is required, so any card goes on. Otherwise a
			// different RID stops the run and asks the user for another card.
			if ((Global.SubstringN(selAid.aid, 0, 10) != this.rid) && (this.rid != null))
			{
				Global.stopRun = true;
				MessageBox.Show("Проверка не предназначена для этого типа карт!\r\nПоменяйте карту\r\nили выберите другую проверку", "Ошибка!");
			}
			else
			{
				// The RID is copied to the form, the cryptography object and Global so that all
				// later key lookups use the same value. selAid.code becomes Global.tag9F11.
				this.rid = Global.SubstringN(selAid.aid, 0, 10);
				Global.cryptographia.rid = this.rid;
				Global.rid = this.rid;
				Global.tag9F11 = selAid.code;
				// A new MainTree is built for each run and its root is attached to treeView1.
				// numTree carries the check number, which OperationRR tests later.
				this.TREE = new MainTree(this.nameButton, selAid.aid, atr, selAid.pay, Global.SubstringN(selAid.aid, 0, 10), selAid.sw, this.typeCl, this.transactionType);
				this.TREE.numTree = num;
				this.TREE.mark = this.checkBox3.Checked;
				this.treeView1.Nodes.Add(this.TREE.root);
				this.TREE.addList(tVR, true);
				this.TREE.addList(tSI, true);
				this.TREE.addList(tCap, true);
				this.TREE.addList(cvmR, true);
				// The fields are read back from the tree with findTag rather than kept from the
				// lookups above. The later stages pass these tree records to verifSDA, cardVer and
				// genAC.
				this.tVR = this.TREE.findTag(tVR.numTag)[0];
				this.tSI = this.TREE.findTag(tSI.numTag)[0];
				this.tCap = this.TREE.findTag(tCap.numTag)[0];
				this.cvmR = this.TREE.findTag(cvmR.numTag)[0];
				this.progressBar1.Value = 10;
				this.Refresh();
				// блок для EMV приложения и контактного
				if ((this.transactionType == "EMV") || (this.typeCl == "Contact"))
				{
					// When the PSE select result's numTag has four characters, it replaces 9000
					// both as the suffix on the command and as the code argument. Otherwise 9000
					// is used.
					if (((this.outPSESel != null) && (this.outPSESel.Value.numTag.Length != 4)))
					{
						this.TREE.fillingTree(this.outPSESel, this.comPSESel + "9000", "SELECTPSE", "9000", null);
					}
					else if (((this.outPSESel != null) && (this.outPSESel.Value.numTag.Length == 4)))
					{
						this.TREE.fillingTree(this.outPSESel, this.comPSESel + this.outPSESel.Value.numTag, "SELECTPSE", this.outPSESel.Value.numTag, null);
					}
					// Each PSE read-record response is paired by index with comPSERead, so that
					// list needs at least as many entries as outPSERead.
					if (this.outPSERead != null)
					{
						for (int i = 0; i < this.outPSERead.Count; i++)
						{
							this.TREE.fillingTree(this.outPSERead[i], this.comPSERead[i] + "9000", "READRECORDPSE", "9000", null);
						}
					}
				}
				if (this.typeCl == "ContactLess")
				{
					// The null-conditional covers a missing PPSE result. A missing result, or one
					// whose numTag has four characters, produces a warning instead of a SELECT
					// PPSE node.
					if ((this.outPPSESel?.Value != null) && (this.outPPSESel.Value.numTag.Length != 4))
					{
						this.TREE.fillingTree(this.outPPSESel, this.comPPSESel + "9000", "SELECTPPSE", "9000", null);
					}
					else
					{
						// String concatenation turns a null numTag into an empty code in this
						// message.
						this.TREE.fillingTree("[Warning] PPSE не читается, код ответа: " + this.outPPSESel?.Value?.numTag, 2);
					}
				}
				if (((this.transactionType == "EMV") || (this.typeCl == "ContactLess")) || (this.typeCl == "Contact"))
				{
					// Every string in the four AID mismatch lists is written as a failed node, and
					// a null list is skipped.
					if (this.aidsOnPseNocard != null)
					{
						foreach (string aidPseNoCard in this.aidsOnPseNocard)
						{
							this.TREE.fillingTree("[Failed] " + aidPseNoCard, 1);
						}
					}
					if (this.aidsOnCardNoPPse != null)
					{
						foreach (string aidCardNoPPse in this.aidsOnCardNoPPse)
						{
							this.TREE.fillingTree("[Failed] " + aidCardNoPPse, 1);
						}
					}
					if (this.aidsOnPPseNocard != null)
					{
						foreach (string aidPPseNoCard in this.aidsOnPPseNocard)
						{
							this.TREE.fillingTree("[Failed] " + aidPPseNoCard, 1);
						}
					}
					if (this.aidsOnCardNoPse != null)
					{
						foreach (string aidCardNoPse in this.aidsOnCardNoPse)
						{
							this.TREE.fillingTree("[Failed] " + aidCardNoPse, 1);
						}
					}
				}
				string outSA = "";
				string comSA = "";
				CreateTree tSA;
				// SELECT for the chosen AID is sent last and its parsed response is added to the
				// tree, which ends selection at 20 percent.
				this.selectApp(this.cardReader, selAid, out tSA, out outSA, out comSA);
				this.TREE.addList(tSA.root, comSA, "SELECT", outSA, null, true, true, false);
				this.progressBar1.Value = 20;
				this.Refresh();
			}
		}

		/// <summary>
		/// Builds the PDOL data from tags already in the tree, sends GPO, and records either the
		/// parsed answer or a failure under the Приложение node.
		/// </summary>
		public void OperationGPO(int num)
		{
			string answerGetOptions = "";
			string commandGetOptions = "";
			string dolMessage;
			// returnConcatDol joins the PDOL values into one hex string, using the checkBox1
			// state, and dolMessage is not used. If stopRun is already set at this point, no
			// command is sent.
			string pdol = this.TREE.returnConcatDol("pdol", this.checkBox1.Checked, out dolMessage);
			if (Global.stopRun)
			{
				return;
			}
			this.GPO(this.cardReader, pdol, out CreateTree GPO, out answerGetOptions, out commandGetOptions);
			// A failed GPO is shown as a node holding the sent command with its tagged parse,
			// followed by a separate failed node. 6D00 (instruction not supported in ISO 7816)
			// gets its own text, and any other answer gets a generic error text.
			if (Global.stopRun)
			{
				TreeNode node4 = new TreeNode("Послана команда GPO: " + commandGetOptions) {
					ImageIndex = 0
				};
				TreeNode node5 = Tagging.tag(commandGetOptions, 0, answerGetOptions);
				node4.Nodes.Add(node5);
				this.TREE.root.Nodes["Приложение"].Nodes.Add(node4);
				if (answerGetOptions == "6D00")
				{
					node4 = new TreeNode("[Failed] Команда не поддерживается: " + answerGetOptions)
					{
						ImageIndex = 1
					};
				}
				else
				{
					node4 = new TreeNode("[Failed] Ошибка, ответ карты: " + answerGetOptions)
					{
						ImageIndex = 1
					};
				}
				this.TREE.root.Nodes["Приложение"].Nodes.Add(node4);
			}
			else
			{
				// On success the GPO tree is merged into the main tree, and Global.CVR is added
				// when it is not null.
				this.TREE.addList(GPO.root, commandGetOptions, "GPO", answerGetOptions, null, true, false, false);
				if (Global.CVR != null)
				{
					this.TREE.addList(Global.CVR, true);
				}
				this.progressBar1.Value = 30;
				this.Refresh();
			}
		}
		// блок для работы с командой Read Record
		public void OperationRR(selApp selAid)
		{
			// returnAfl returns null when no AFL is available. That is fatal unless the type is
			// OnlineVISA or OnlineUPI, which skip record reading and go straight to the CVR check.
			List<string> afl = this.TREE.returnAfl();
			if (afl != null)
			{
				List<CreateTree> treeRecord;
				List<string> commandG;
				List<string> answerG;
				// readRec receives concat and writes its result back into the same field.
				// OperationODA later hands concat to retrSDA.
				this.readRec(this.cardReader, this.concat, afl, Global.SubstringN(selAid.aid, 0, 10), out treeRecord, out commandG, out answerG, out this.concat);
				// The three lists run in parallel: the record tree at position c pairs with
				// commandG[c] and answerG[c].
				int c = 0;
				foreach (CreateTree tRecord in treeRecord)
				{
					this.TREE.addList(tRecord.root, commandG[c], "READRECORD", answerG[c], null, true, false, false);
					c++;
				}
				// Tag 9F4A (the SDA tag list in EMV) names further tags whose values returnStaDat
				// appends to concat. findTag must return at least one entry here.
				string sdaTagList = this.TREE.findTag("9F4A")[0].valTag;
				if (sdaTagList != null)
				{
					this.concat = this.concat + this.TREE.returnStaDat(sdaTagList);
				}
			}
			else if ((this.transactionType != "OnlineVISA") && (this.transactionType != "OnlineUPI"))
			{
				this.TREE.fillingTree("AFL не найден на карте", 1);
				Global.stopRun = true;
				return;
			}
			// For check numbers 2 to 4 a missing Global.CVR stops the run with a message that
			// Issuer Application Data (9F10) was not recognised. Other check numbers simply go on.
			if (Global.CVR != null)
			{
				this.TREE.addList(Global.CVR, true);
			}
			else if (((this.TREE.numTree == 2) || (this.TREE.numTree == 3)) || (this.TREE.numTree == 4))
			{
				this.TREE.fillingTree("Issuer Application Data (9F10) не распознан, возможно что ридер по бесконтакту не читает счетчики на конце тега", 1);
				Global.stopRun = true;
				return;
			}
			this.progressBar1.Value = 50;
			this.Refresh();
		}

		/// <summary>
		/// Chooses the offline data authentication steps from transactionType, the AIP bits and
		/// whether pk can supply keys, and writes each result into the tree with fillingSert. A
		/// null or unmatched transactionType does nothing except advance the progress bar.
		/// </summary>
		public void OperationODA(selApp selAid, int num)
		{
			// aipBits holds the AIP (tag 82) as bits, most significant first, so index 1 is byte 1
			// b7 (SDA), index 2 is b6 (DDA) and index 7 is b1 (CDA). Example: AIP 7C00 gives
			// 0111110000000000, meaning SDA and DDA are set and CDA is not. Tag 82 must already be
			// in the tree.
			string aipBits = Functions.HexStringToBitString(this.TREE.findTag("82")[0].valTag);
			CreateTree issCertResp = null;
			CreateTree sdaResp = null;
			CreateTree iccCertResp = null;
			CreateTree ddaResp = null;
			CreateTree enPinResp = null;
			string keyValue;
			string transactionType = this.transactionType;
			if (transactionType != null)
			{
				string comR;
				string outR;
				CreateTree tagA;
				string comD;
				string outD;
				CreateTree tagI;
				TreeNode node;
				// блок для EMV
				if (transactionType == "EMV")
				{
					string comEA;
					string outEA;
					TreeNode<RecordTag> targEA;
					string comC;
					string outC;
					TreeNode<RecordTag> targC;
					// блок про TVR (byte 1 b8)
					if (Global.SubstringN(Functions.HexStringToBitString(this.tVR.valTag), 0, 1) != "1")
					{
						// Runs only while TVR index 0, byte 1 b8 (in EMV, offline data
						// authentication was not performed), is clear. When that bit is set, a
						// failed node showing the TVR in hex and in bits is added instead.
						this.verifSDA(this.tVR, this.tSI, selAid.aid, out comEA, out outEA, out issCertResp, out targEA);
						if (issCertResp != null)
						{
							this.TREE.fillingSert(issCertResp.root, targEA, comEA, outEA);
						}
					}
					else
					{
						// checkNode comes first because the following lines index the Offline Data
						// Authentication child by name.
						this.TREE.checkNode("Offline Data Authentication");
						TreeNode node2 = new TreeNode("[Failed] В TVR взведен 1 бит: " + this.tVR.valTag + "  |  " + Functions.HexStringToBitString(this.tVR.valTag))
						{
							ImageIndex = 1
						};
						this.TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(node2);
					}
					// Each key test needs pk to be present and getIssKey to return a non-empty
					// string. Only then does retrSDA check the signed static data built in concat.
					if (((aipBits[1] == '1') && (this.pk != null)) && ((this.pk.getIssKey(out keyValue) != null) && (this.pk.getIssKey(out keyValue) != "")))
					{
						this.retrSDA(this.tVR, this.tSI, this.concat, selAid.aid, out comC, out outC, out sdaResp, out targC);
						if (sdaResp != null)
						{
							this.TREE.fillingSert(sdaResp.root, targC, comC, outC);
						}
					}
					// The ICC certificate serves both DDA and CDA, so either bit qualifies. The
					// retrDDA signature step additionally needs the DDA bit and an ICC key, and it
					// uses the card reader; a stop it raises ends the stage before the progress
					// update.
					if ((((aipBits[2] == '1') || (aipBits[7] == '1')) && (this.pk != null)) && ((this.pk.getIssKey(out keyValue) != null) && (this.pk.getIssKey(out keyValue) != "")))
					{
						string comF;
						string outF;
						TreeNode<RecordTag> targF;
						this.verifDDA(this.tVR, this.tSI, selAid.aid, out comF, out outF, out iccCertResp, out targF);
						if (iccCertResp != null)
						{
							this.TREE.fillingSert(iccCertResp.root, targF, comF, outF);
						}
						if (((aipBits[2] == '1') && (this.pk != null)) && ((this.pk.getIccKey(out keyValue) != null) && (this.pk.getIccKey(out keyValue) != "")))
						{
							string outY;
							this.retrDDA(this.cardReader, this.tVR, this.tSI, out comF, out outF, out ddaResp, out outY, out targF);
							if (ddaResp != null)
							{
								this.TREE.fillingSert(ddaResp.root, targF, comF, outF);
							}
							if (Global.stopRun)
							{
								return;
							}
						}
					}
				}
				else if (transactionType == "EMV2")
				{
					TreeNode<RecordTag> targ;
					// EMV2 recovers the issuer certificate without the TVR test. outR and comR are
					// passed in the opposite order to the other branches but reach fillingSert in
					// that same order.
					this.verifSDA(this.tVR, this.tSI, selAid.aid, out outR, out comR, out tagA, out targ);
					if (tagA != null)
					{
						this.TREE.fillingSert(tagA.root, targ, outR, comR);
					}
					// A non-empty 9F2D (the ICC PIN encipherment public key certificate in EMV)
					// leads to retrEPC. Otherwise, if an issuer certificate was obtained, verifDDA
					// recovers the ICC certificate.
					if (((this.TREE.findTag("9F2D").Count >= 1) && !this.TREE.findTag("9F2D")[0].isEmpty))
					{
						this.retrEPC(out outR, out comR, out enPinResp, out targ);
						if (enPinResp != null)
						{
							this.TREE.fillingSert(enPinResp.root, targ, outR, comR);
						}
					}
					else if (tagA != null)
					{
						this.verifDDA(this.tVR, this.tSI, selAid.aid, out outR, out comR, out iccCertResp, out targ);
						if (iccCertResp != null)
						{
							this.TREE.fillingSert(iccCertResp.root, targ, outR, comR);
						}
					}
					// The run continues only if both the issuer and ICC certificates, or the PIN
					// encipherment certificate, were obtained. In any other case the run stops
					// because no encryption key is available.
					if (!(((tagA != null) && (iccCertResp != null)) || (enPinResp != null)))
					{
						node = new TreeNode("[Failed] Проверка прервана, поскольку не удалось получить ключ шифрования")
						{
							ImageIndex = 1
						};
						this.TREE.root.Nodes["Приложение"].Nodes.Add(node);
						Global.stopRun = true;
						return;
					}
				}
				else if (((transactionType == "Offline") || (transactionType == "MagS")))
				{
					TreeNode<RecordTag> targE;
					TreeNode<RecordTag> targI;
					TreeNode node4;
					TreeNode<RecordTag> targD;
					string outS;
					// For Offline and MagS the branch is chosen by CDA, then DDA, then SDA. With
					// none of the three set, nothing is authenticated. SDA alone gives the issuer
					// certificate plus the SDA signature. DDA adds the ICC certificate and the DDA
					// signature. CDA gives only the two certificates.
					if ((aipBits[7] == '0'))
					{
						if ((aipBits[2] == '0'))
						{
							// невыполнение условий DDA && !fCDA
							// блок (byte 1 b7 = 1) AIP SDA
							if ((aipBits[1] == '1'))
							{
								if (Global.SubstringN(Functions.HexStringToBitString(this.tVR.valTag), 0, 1) != "1")
								{
									// блок про byte 1 b8, проверка SDA
									this.verifSDA(this.tVR, this.tSI, selAid.aid, out comR, out outR, out issCertResp, out targE);
									if ((issCertResp != null))
									{
										this.TREE.fillingSert(issCertResp.root, targE, comR, outR);
										// если подключен пинпад и из него можно достать ключ
										if (((aipBits[1] == '1') && (this.pk != null)) && ((this.pk.getIssKey(out keyValue) != null) && (this.pk.getIssKey(out keyValue) != "")))
										{
											// retrSDA is attempted only after the issuer
											// certificate was recovered. The repeated SDA-bit test
											// always holds inside this branch.
											this.retrSDA(this.tVR, this.tSI, this.concat, selAid.aid, out comR, out outR, out sdaResp, out targE);
											if ((sdaResp != null))
											{
												this.TREE.fillingSert(sdaResp.root, targE, comR, outR);
											}
										}
									}
								}
								else
								{
									this.TREE.checkNode("Offline Data Authentication");
									node4 = new TreeNode("[Failed] В TVR взведен 1 бит: " + this.tVR.valTag + "  |  " + Functions.HexStringToBitString(this.tVR.valTag))
									{
										ImageIndex = 1
									};
									this.TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(node4);
								}
							}
						}
						else
						{
							// In the DDA branch only the issuer certificate step depends on the
							// TVR bit. The key-based steps below run even when that bit is set.
							if ((Global.SubstringN(Functions.HexStringToBitString(this.tVR.valTag), 0, 1) != "1"))
							{
								this.verifSDA(this.tVR, this.tSI, selAid.aid, out outD, out comD, out issCertResp, out targD);
								if ((issCertResp != null))
								{
									this.TREE.fillingSert(issCertResp.root, targD, outD, comD);
								}
							}
							else
							{
								this.TREE.checkNode("Offline Data Authentication");
								node4 = new TreeNode("[Failed] В TVR взведен 1 бит: " + this.tVR.valTag + "  |  " + Functions.HexStringToBitString(this.tVR.valTag))
								{
									ImageIndex = 1
								};
								this.TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(node4);
							}
							// aipBits[7] is always '0' inside this branch, so this test reduces to
							// the DDA bit plus an issuer key.
							if ((((aipBits[2] == '1') || (aipBits[7] == '1')) && ((this.pk != null) && (this.pk.getIssKey(out keyValue) != null))) && (this.pk.getIssKey(out keyValue) != ""))
							{
								this.verifDDA(this.tVR, this.tSI, selAid.aid, out outS, out comD, out tagI, out targI);
								if (tagI != null)
								{
									this.TREE.fillingSert(tagI.root, targI, outS, comD);
								}
								if (((aipBits[2] == '1') && (this.pk != null)) && ((this.pk.getIccKey(out keyValue) != null) && (this.pk.getIccKey(out keyValue) != "")))
								{
									string outY;
									this.retrDDA(this.cardReader, this.tVR, this.tSI, out outS, out comD, out ddaResp, out outY, out targI);
									if (ddaResp != null)
									{
										this.TREE.fillingSert(ddaResp.root, targI, outS, comD);
									}
									if (Global.stopRun)
									{
										return;
									}
								}
							}
						}
					}
					else
					{
						if ((Global.SubstringN(Functions.HexStringToBitString(this.tVR.valTag), 0, 1) != "1"))
						{
							this.verifSDA(this.tVR, this.tSI, selAid.aid, out outR, out comR, out issCertResp, out targE);
							if ((issCertResp != null))
							{
								this.TREE.fillingSert(issCertResp.root, targE, outR, comR);
							}
						}
						else
						{
							this.TREE.checkNode("Offline Data Authentication");
							node4 = new TreeNode("[Failed] В TVR взведен 1 бит: " + this.tVR.valTag + "  |  " + Functions.HexStringToBitString(this.tVR.valTag))
							{
								ImageIndex = 1
							};
							this.TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(node4);
						}
						// With CDA set no AIP bit is tested: an issuer key alone leads to ICC
						// certificate recovery, and retrDDA is not called here.
						if ((((this.pk != null) && (this.pk.getIssKey(out keyValue) != null)) && (this.pk.getIssKey(out keyValue) != "")))
						{
							this.verifDDA(this.tVR, this.tSI, selAid.aid, out outS, out comD, out tagI, out targI);
							if (tagI != null)
							{
								this.TREE.fillingSert(tagI.root, targI, outS, comD);
							}
						}
					}
				}
				else if ((transactionType == "OnlineVISA" || transactionType == "OnlineUPI"))
				{
					TreeNode<RecordTag> targD;
					TreeNode<RecordTag> targE;
					TreeNode<RecordTag> targI;
					// Online VISA and UPI checks authenticate only for check numbers 3 and 4. Any
					// other number goes straight to the progress update.
					if ((num == 3) || (num == 4))
					{
						if ((aipBits[7] == '0'))
						{
							if ((aipBits[2] == '0'))
							{
								if ((aipBits[1] == '1'))
								{
									if ((Global.SubstringN(Functions.HexStringToBitString(this.tVR.valTag), 0, 1) != "1"))
									{
										this.verifSDA(this.tVR, this.tSI, selAid.aid, out comR, out outR, out issCertResp, out targD);
										if (issCertResp != null)
										{
											this.TREE.fillingSert(issCertResp.root, targD, comR, outR);
											if (((aipBits[1] == '1') && (this.pk != null)) && ((this.pk.getIssKey(out keyValue) != null) && (this.pk.getIssKey(out keyValue) != "")))
											{
												this.retrSDA(this.tVR, this.tSI, this.concat, selAid.aid, out comR, out outR, out sdaResp, out targD);
												if (sdaResp != null)
												{
													this.TREE.fillingSert(sdaResp.root, targD, comR, outR);
												}
											}
										}
										else
										{
											// Without an issuer certificate the outcome is read
											// from the CID. If 9F27 is empty, a one-byte CID is
											// derived from 9F10 by taking hex digits 8 and 9,
											// keeping their top two bits and adding six zero bits.
											// Example: 9F10 06010A03A00000 gives A0, which is
											// 10100000; keeping 10 gives 10000000, so 9F270180 is
											// added.
											RecordTag tCat4 = this.TREE.findTag("9F27")[0];
											if (((this.TREE.findTag("9F27") == null) || (this.TREE.findTag("9F27")[0].isEmpty == true)))
											{
												string val = this.TREE.findTag("9F10")[0].valTag;
												string valBs = Functions.HexStringToBitString(Global.SubstringN(this.TREE.findTag("9F10")[0].valTag, 8, 2));
												string tag9F27Val = Functions.BitStringToHexString(Global.SubstringN(valBs, 0, 2) + "000000");
												RecordTag recordTag9F27 = new RecordTag("9F2701" + tag9F27Val, this.rid, null, Global.dictTableTEmv, false, out tag9F27Val);
												this.TREE.addList(recordTag9F27, true);
											}
											// The top two CID bits decide the label. 00 (AAC in
											// EMV) marks the transaction declined, and any other
											// value marks it cancelled with no DDA data. With the
											// 80 above the bits are 10, so it is cancelled.
											if (Global.SubstringN(Functions.HexStringToBitString(this.TREE.findTagName("Cryptogram Information Data (CID)")[0].valTag), 0, 2) != "00")
											{
												this.label2.Text = "Транзакция отменена";
												this.TREE.fillingTree("Данных для DDA не найдено", 1);
											}
											else
											{
												this.label2.Text = "Транзакция отклонена";
												this.TREE.fillingTree("Транзакция отклонена, Cryptogram Information Data (CID) - AAC", 1);
											}
										}
									}
									else
									{
										this.TREE.checkNode("Offline Data Authentication");
										node = new TreeNode("[Failed] В TVR взведен 1 бит: " + this.tVR.valTag + "  |  " + Functions.HexStringToBitString(this.tVR.valTag))
										{
											ImageIndex = 1
										};
										this.TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(node);
									}
								}
							}
							else
							{
								if ((Global.SubstringN(Functions.HexStringToBitString(this.tVR.valTag), 0, 1) != "1"))
								{
									this.verifSDA(this.tVR, this.tSI, selAid.aid, out comR, out outR, out issCertResp, out targD);
									if (issCertResp != null)
									{
										this.TREE.fillingSert(issCertResp.root, targD, comR, outR);
									}
									else
									{
										// This is the same CID fallback as in the SDA-only branch,
										// with a shorter decline message.
										RecordTag tCat5 = this.TREE.findTag("9F27")[0];
										if (((this.TREE.findTag("9F27") == null) || (this.TREE.findTag("9F27")[0].isEmpty == true)))
										{
											string val = this.TREE.findTag("9F10")[0].valTag;
											string valBs = Functions.HexStringToBitString(Global.SubstringN(this.TREE.findTag("9F10")[0].valTag, 8, 2));
											string tag9F27Val = Functions.BitStringToHexString(Global.SubstringN(valBs, 0, 2) + "000000");
											RecordTag recordTag9F27 = new RecordTag("9F2701" + tag9F27Val, this.rid, null, Global.dictTableTEmv, false, out tag9F27Val);
											this.TREE.addList(recordTag9F27, true);
										}
										if (Global.SubstringN(Functions.HexStringToBitString(this.TREE.findTagName("Cryptogram Information Data (CID)")[0].valTag), 0, 2) != "00")
										{
											this.label2.Text = "Транзакция отменена";
											this.TREE.fillingTree("Данных для DDA не найдено", 1);
										}
										else
										{
											this.label2.Text = "Транзакция отклонена";
											this.TREE.fillingTree("Транзакция отклонена", 1);
										}
									}
								}
								else
								{
									this.TREE.checkNode("Offline Data Authentication");
									node = new TreeNode("[Failed] В TVR взведен 1 бит: " + this.tVR.valTag + "  |  " + Functions.HexStringToBitString(this.tVR.valTag))
									{
										ImageIndex = 1
									};
									this.TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(node);
								}
								// Unlike the SDA-only branch, these key steps depend neither on
								// the TVR bit nor on whether an issuer certificate was recovered.
								if ((((aipBits[2] == '1') || (aipBits[7] == '1')) && ((this.pk != null) && (this.pk.getIssKey(out keyValue) != null))) && (this.pk.getIssKey(out keyValue) != ""))
								{
									this.verifDDA(this.tVR, this.tSI, selAid.aid, out comD, out outD, out tagI, out targI);
									if (tagI != null)
									{
										this.TREE.fillingSert(tagI.root, targI, comD, outD);
									}
									if (((aipBits[2] == '1') && (this.pk != null)) && ((this.pk.getIccKey(out keyValue) != null) && (this.pk.getIccKey(out keyValue) != "")))
									{
										string outY;
										this.retrDDA(this.cardReader, this.tVR, this.tSI, out comD, out outD, out ddaResp, out outY, out targI);
										if (ddaResp != null)
										{
											this.TREE.fillingSert(ddaResp.root, targI, comD, outD);
										}
										if (Global.stopRun)
										{
											return;
										}
									}
								}
							}
						}
						else
						{
							if ((Global.SubstringN(Functions.HexStringToBitString(this.tVR.valTag), 0, 1) != "1"))
							{
								this.verifSDA(this.tVR, this.tSI, selAid.aid, out comR, out outR, out issCertResp, out targE);
								if (issCertResp != null)
								{
									this.TREE.fillingSert(issCertResp.root, targE, comR, outR);
								}
								else
								{
									// This is the same CID fallback again, here for cards with CDA
									// set.
									RecordTag tCat5 = this.TREE.findTag("9F27")[0];
									if (((this.TREE.findTag("9F27") == null) || (this.TREE.findTag("9F27")[0].isEmpty == true)))
									{
										string val = this.TREE.findTag("9F10")[0].valTag;
										string valBs = Functions.HexStringToBitString(Global.SubstringN(this.TREE.findTag("9F10")[0].valTag, 8, 2));
										string tag9F27Val = Functions.BitStringToHexString(Global.SubstringN(valBs, 0, 2) + "000000");
										RecordTag recordTag9F27 = new RecordTag("9F2701" + tag9F27Val, this.rid, null, Global.dictTableTEmv, false, out tag9F27Val);
										this.TREE.addList(recordTag9F27, true);
									}
									if (Global.SubstringN(Functions.HexStringToBitString(this.TREE.findTagName("Cryptogram Information Data (CID)")[0].valTag), 0, 2) != "00")
									{
										this.label2.Text = "Транзакция отменена";
										this.TREE.fillingTree("Данных для DDA не найдено", 1);
									}
									else
									{
										this.label2.Text = "Транзакция отклонена";
										this.TREE.fillingTree("Транзакция отклонена", 1);
									}
								}
							}
							else
							{
								this.TREE.checkNode("Offline Data Authentication");
								node = new TreeNode("[Failed] В TVR взведен 1 бит: " + this.tVR.valTag + "  |  " + Functions.HexStringToBitString(this.tVR.valTag))
								{
									ImageIndex = 1
								};
								this.TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(node);
							}
							// With CDA set only the ICC certificate is recovered, and retrDDA is
							// not called.
							if ((((this.pk != null) && (this.pk.getIssKey(out keyValue) != null)) && (this.pk.getIssKey(out keyValue) != "")))
							{
								this.verifDDA(this.tVR, this.tSI, selAid.aid, out comD, out outD, out tagI, out targI);
								if (tagI != null)
								{
									this.TREE.fillingSert(tagI.root, targI, comD, outD);
								}
							}
						}
					}
				}
			}
			// Reached by every path that did not return early, including unmatched transaction
			// types and check numbers.
			this.progressBar1.Value = 60;
			this.Refresh();
		}

		/// <summary>
		/// Runs the steps after authentication on the records that OperationSelect placed in the
		/// fields. verifyDataMissing goes first, infprocRes is skipped for RID A000000003, and
		/// cardVer finishes with the TVR, TSI, CVM results and capabilities.
		/// </summary>
		public void OperationOpt()
		{
			string outV;
			this.verifyDataMissing(this.cardReader, this.tVR, this.tSI, out outV);
			if (this.rid != "A000000003")
			{
				this.infprocRes(this.cardReader, this.tVR);
			}
			this.cardVer(this.tVR, this.tSI, this.cvmR, this.tCap);
			this.progressBar1.Value = 70;
			this.Refresh();
		}

		/// <summary>
		/// Sends Generate AC according to the transaction type, RID and interface. It returns
		/// genAC's tag list and cryptograms; all three outputs stay null when no branch calls
		/// genAC. The first two string arguments are cryptogram types, and TC requests pass an
		/// empty second one.
		/// </summary>
		public void OperationAC(selApp selAid, out List<string> tagsMC, out string crypt1, out string crypt2)
		{
			crypt1 = null;
			crypt2 = null;
			tagsMC = null;
			string aipBits = Functions.HexStringToBitString(this.TREE.findTag("82")[0].valTag);
			string keyValue;
			string transactionType = this.transactionType;
			if (transactionType != null)
			{
				if (transactionType == "EMV")
				{
					if (typeCl == "Contact")
					{
						// The first flag is raised only when the AIP CDA bit is set and pk gives a
						// non-empty ICC key. On this EMV contact path both flags change together.
						if ((((aipBits[7] == '1') && (this.pk != null)) && ((this.pk.getIccKey(out keyValue) != null) && (this.pk.getIccKey(out keyValue) != ""))))
						{
							this.genAC(this.cardReader, this.tVR, this.tSI, "ARQC", "AAC", true, true, out tagsMC, out crypt1, out crypt2);
						}
						else
						{
							this.genAC(this.cardReader, this.tVR, this.tSI, "ARQC", "AAC", false, false, out tagsMC, out crypt1, out crypt2);
						}
						if (Global.stopRun)
						{
							return;
						}
						// Only the EMV contact path follows Generate AC with getDatas, using the
						// tags that genAC returned.
						this.getDatas(this.cardReader, selAid, tagsMC);
					}
				}
				else if (transactionType == "EMV4" || transactionType == "EMV5" || transactionType == "EMV6" || transactionType == "EMV7")
				{
					// EMV4 to EMV7 always pass both flags as false, whatever the AIP, keys or
					// interface.
					this.genAC(this.cardReader, this.tVR, this.tSI, "ARQC", "AAC", false, false, out tagsMC, out crypt1, out crypt2);
					if (Global.stopRun)
					{
						return;
					}
				}
				else if (transactionType == "Offline")
				{
					// For the listed RIDs both interfaces request a TC, with the first flag chosen
					// as in the EMV path. For A000000003 only a contact card gets a request, so
					// contactless sends nothing.
					if (rid == "A000000004" || rid == "A000000658" || rid == "A000000333" || rid == "A000000025" || rid == "A000000029")
					{
						if (typeCl == "Contact")
						{
							if ((((aipBits[7] == '1') && (this.pk != null)) && ((this.pk.getIccKey(out keyValue) != null) && (this.pk.getIccKey(out keyValue) != ""))))
							{
								this.genAC(this.cardReader, this.tVR, this.tSI, "TC", "", true, false, out tagsMC, out crypt1, out crypt2);
							}
							else
							{
								this.genAC(this.cardReader, this.tVR, this.tSI, "TC", "", false, false, out tagsMC, out crypt1, out crypt2);
							}
							if (Global.stopRun)
							{
								return;
							}
						}
						else if (typeCl == "ContactLess")
						{
							if ((((aipBits[7] == '1') && (this.pk != null)) && ((this.pk.getIccKey(out keyValue) != null) && (this.pk.getIccKey(out keyValue) != ""))))
							{
								this.genAC(this.cardReader, this.tVR, this.tSI, "TC", "", true, false, out tagsMC, out crypt1, out crypt2);
							}
							else
							{
								this.genAC(this.cardReader, this.tVR, this.tSI, "TC", "", false, false, out tagsMC, out crypt1, out crypt2);
							}
							if (Global.stopRun)
							{
								return;
							}
						}
					}
					else if (rid == "A000000003")
					{
						if ((typeCl == "Contact"))
						{
							if ((((aipBits[7] == '1') && (this.pk != null)) && ((this.pk.getIccKey(out keyValue) != null) && (this.pk.getIccKey(out keyValue) != ""))))
							{
								this.genAC(this.cardReader, this.tVR, this.tSI, "TC", "", true, false, out tagsMC, out crypt1, out crypt2);
							}
							else
							{
								this.genAC(this.cardReader, this.tVR, this.tSI, "TC", "", false, false, out tagsMC, out crypt1, out crypt2);
							}
							if (Global.stopRun)
							{
								return;
							}
						}
					}
				}
				// блок про онлайновые транзакции
				else if (transactionType == "Online" || transactionType == "MAGAMEX")
				{
					// Online and MAGAMEX request ARQC then TC with no flags. For A000000003 this
					// again happens only on contact.
					if (rid == "A000000004" || rid == "A000000658" || rid == "A000000333" || rid == "A000000025" || rid == "A000000029")
					{
						this.genAC(this.cardReader, this.tVR, this.tSI, "ARQC", "TC", false, false, out tagsMC, out crypt1, out crypt2);
						if (Global.stopRun)
						{
							return;
						}
					}
					else if (rid == "A000000003")
					{
						if ((typeCl == "Contact"))
						{
							this.genAC(this.cardReader, this.tVR, this.tSI, "ARQC", "TC", false, false, out tagsMC, out crypt1, out crypt2);
							if (Global.stopRun)
							{
								return;
							}
						}
					}
				}
			}
			// This final test also covers getDatas and the branches without their own test, so
			// progressBar1 stays below 90 whenever stopRun is set.
			if (Global.stopRun)
			{
				return;
			}
			this.progressBar1.Value = 90;
			this.Refresh();
		}
	}
}
