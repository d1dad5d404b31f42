/*
 * Builds four Markdown-style text documents for a PKI: a certificate usage guide, an offline root
 * CA access procedure, a disaster recovery overview and an emergency recovery checklist. Each one
 * is returned as a single string in English or French. Every builder takes the organization name
 * and date as display text plus a flag that selects French, then fills a StringBuilder from fixed
 * text mixed with entries of the form's shared _caList of discovered CAs. A CA counts as a root
 * wherever its name contains "Root" in any letter case, and that one test drives filtering, role
 * labels and which CAs get restore commands. The builders only read _caList and never write to it.
 */
using Lordalin.Models;
using Lordalin.Services;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Lordalin
{
	public partial class MainForm : Form
	{
		/// <summary>
		/// Returns the enrollment and template-access guide. org and date are inserted verbatim
		/// into the header line, so an empty org still yields a valid document with a blank field.
		/// The only data-driven part is the certreq submit step, which is built from _caList.
		/// </summary>
		private string DocBuild_PkiUsage(
			string org, string date, bool fr)
		{
			var sb = new System.Text.StringBuilder();
			// The French and English branches are written out separately rather than through a
			// translation helper, and they are not line-for-line equivalents. For example, only
			// the English branch has the "Modify template permissions" section and the certreq
			// -retrieve note, so any change to content must be made in each branch on its own.
			if (fr)
			{
				sb.AppendLine("# Guide d’utilisation des certificats PKI");
				sb.AppendLine($"Organisation : {org}   |   Généré le : {date}");
				sb.AppendLine();
				sb.AppendLine("## Inscription automatique via stratégie de groupe");
				sb.AppendLine("⚠ Configurer l’inscription automatique dans la stratégie de domaine par défaut (Default Domain Policy)");
				sb.AppendLine("  et non dans des GPO liées à des OU spécifiques, afin de garantir la couverture de tous les systèmes.");
				sb.AppendLine("1. Modifier la stratégie de domaine par défaut dans GPMC");
				sb.AppendLine("2. Configuration ordinateur > Paramètres Windows > Sécurité > Stratégies de clé publique");
				sb.AppendLine("3. Activer « Client des services de certificats — Inscription automatique »");
				sb.AppendLine("4. Cocher « Renouveler les certificats expirés, mettre à jour les certificats en attente »");
				sb.AppendLine("    gpupdate /force  # Appliquer immédiatement sur un client");
				sb.AppendLine();
				sb.AppendLine("## Contrôle d’accès aux modèles via les ACL");
				sb.AppendLine("L’émission de certificats doit être contrôlée via les permissions de sécurité du modèle dans Active Directory,");
				sb.AppendLine("et non en retirant les modèles de l’AC. Retirer un modèle d’une AC bloque TOUTES les émissions ;");
				sb.AppendLine("le contrôle par ACL permet un accès granulaire par groupe.");
				sb.AppendLine();
				sb.AppendLine("### Fonctionnement des ACL de modèles");
				sb.AppendLine("• Permission Inscrire : permet à un utilisateur ou un ordinateur de demander et recevoir ce type de certificat");
				sb.AppendLine("• Permission Inscrire automatiquement : permet l’inscription automatique via la stratégie de groupe");
				sb.AppendLine("• Les deux permissions sont requises pour que l’inscription automatique fonctionne pour un principal");
				sb.AppendLine("• Permission Lire : requise pour voir le modèle dans l’assistant de demande de certificat");
				sb.AppendLine();
				sb.AppendLine("### Bonnes pratiques");
				sb.AppendLine("• Retirer Inscrire/Inscrire automatiquement de ‘Utilisateurs du domaine’ ou ‘Ordinateurs du domaine’ sur les modèles sensibles");
				sb.AppendLine("• Accorder Inscrire à un groupe de sécurité dédié (ex. : PKI-WebServerEnroll)");
				sb.AppendLine("• Ajouter serveurs ou utilisateurs à ce groupe pour contrôler qui reçoit le type de certificat");
				sb.AppendLine("• Ne jamais accorder Inscrire aux ‘Utilisateurs authentifiés’ — utiliser un groupe dédié même pour les modèles de base");
				sb.AppendLine();
				sb.AppendLine("## Inscription manuelle");
				sb.AppendLine("### Via certmgr.msc");
				sb.AppendLine("1. Clic droit sur Certificats personnels > Toutes les tâches > Demander un nouveau certificat");
				sb.AppendLine("### Via certreq.exe");
				sb.AppendLine("    certreq -new request.inf csr.txt");
				// Emits one certreq -submit line per discovered CA, quoting CAConfig so that
				// config strings containing spaces or a backslash stay a single argument. With two
				// CAs the guide shows two alternative submit commands, one for each CA.
				foreach (var ca in _caList)
					sb.AppendLine($"    certreq -submit -config \"{ca.CAConfig}\" csr.txt cert.cer");
				// When no CA was discovered the loop above writes nothing, so this placeholder
				// line keeps the step present. Because the two conditions exclude each other,
				// exactly one of the two forms appears in the output.
				if (_caList.Count == 0)
					sb.AppendLine("    certreq -submit -config \"<AC>\" csr.txt cert.cer");
				sb.AppendLine("    certreq -accept cert.cer");
				sb.AppendLine();
				sb.AppendLine("## Conversion de certificats");
				sb.AppendLine("    certutil -encode cert.cer cert.pem    # DER vers PEM");
				sb.AppendLine("    certutil -decode cert.pem cert.cer    # PEM vers DER");
				sb.AppendLine("    certutil -exportpfx My <empreinte> cert.pfx  # Exporter en PKCS#12");
			}
			else
			{
				sb.AppendLine("# PKI Usage Guide");
				sb.AppendLine($"Organization: {org}   |   Generated: {date}");
				sb.AppendLine();
				sb.AppendLine("## Auto-Enrollment via Group Policy");
				sb.AppendLine("⚠ Auto-enrollment settings MUST be applied in the Default Domain Policy GPO,");
				sb.AppendLine("  not in custom OU-level GPOs. Applying auto-enrollment only in OU GPOs creates");
				sb.AppendLine("  coverage gaps: computers in the root of the domain or in different OUs will not");
				sb.AppendLine("  receive the policy. The Default Domain Policy ensures all domain-joined systems");
				sb.AppendLine("  receive auto-enrollment settings regardless of their OU placement.");
				sb.AppendLine();
				sb.AppendLine("### Configure Auto-Enrollment (Default Domain Policy)");
				sb.AppendLine("1. Open Group Policy Management Console (gpmc.msc)");
				sb.AppendLine("2. Edit the Default Domain Policy");
				sb.AppendLine("3. Navigate to: Computer Configuration > Policies > Windows Settings >");
				sb.AppendLine("                Security Settings > Public Key Policies");
				sb.AppendLine("4. Double-click \"Certificate Services Client - Auto-Enrollment\"");
				sb.AppendLine("5. Set Configuration Model: Enabled");
				sb.AppendLine("6. Check: \"Renew expired certificates, update pending certificates\"");
				sb.AppendLine("7. Check: \"Update certificates that use certificate templates\"");
				sb.AppendLine("    gpupdate /force  # Apply immediately on a test workstation");
				sb.AppendLine();
				sb.AppendLine("## Controlling Template Access via ACLs");
				sb.AppendLine("Certificate issuance must be controlled via the template’s security permissions in Active Directory,");
				sb.AppendLine("not by removing templates from the CA. Removing a template from a CA prevents ALL issuance;");
				sb.AppendLine("ACL-based control allows fine-grained per-group access.");
				sb.AppendLine();
				sb.AppendLine("### How template ACLs work");
				sb.AppendLine("• Enroll permission: allows a user or computer to request and receive this certificate type");
				sb.AppendLine("• Autoenroll permission: allows auto-enrollment through Group Policy");
				sb.AppendLine("• Both permissions: required for auto-enrollment to work for a principal");
				sb.AppendLine("• Read permission: required to see the template in the Certificate Request wizard");
				sb.AppendLine();
				sb.AppendLine("### Best Practice");
				sb.AppendLine("• Remove Enroll/Autoenroll from ‘Domain Users’ or ‘Domain Computers’ on sensitive templates");
				sb.AppendLine("• Grant Enroll to a dedicated security group (e.g., PKI-WebServerEnroll)");
				sb.AppendLine("• Add servers or users to that group to control who gets the certificate type");
				sb.AppendLine("• Never grant Enroll to ‘Authenticated Users’ — use a dedicated security group even for basic templates");
				sb.AppendLine();
				// Double backslash in the C# literal produces the single backslash of the
				// PowerShell AD: drive path, and $( ) is plain text here because the string is not
				// interpolated.
				sb.AppendLine("### Modify template permissions");
				sb.AppendLine("    # Via certlm.msc or certtmpl.msc > Template Properties > Security tab");
				sb.AppendLine("    # Via PowerShell (requires AD CS RSAT):");
				sb.AppendLine("    $template = Get-ADObject -SearchBase 'CN=Certificate Templates,...' -Filter {Name -eq '<TemplateName>'}");
				sb.AppendLine("    $acl = Get-Acl -Path AD:\\$($template.DistinguishedName)");
				sb.AppendLine("    # Add/Remove ACEs as needed, then Set-Acl");
				sb.AppendLine();
				sb.AppendLine("## Manual Certificate Enrollment");
				sb.AppendLine("### Using Certificate Manager (certmgr.msc / certlm.msc)");
				sb.AppendLine("1. Open certmgr.msc (user) or certlm.msc (computer) as appropriate");
				sb.AppendLine("2. Right-click Personal Certificates > All Tasks > Request New Certificate");
				sb.AppendLine("3. Follow the wizard; select the enrollment policy and desired template");
				sb.AppendLine();
				sb.AppendLine("### Using certreq.exe (Manual CSR Workflow)");
				sb.AppendLine("    certreq -new request.inf csr.txt        # Step 1: Generate the CSR");
				// Same per-CA expansion as the French branch; the trailing comments on the
				// neighbouring lines number the workflow steps, and the generated submit lines
				// themselves carry no step label.
				foreach (var ca in _caList)
					sb.AppendLine($"    certreq -submit -config \"{ca.CAConfig}\" csr.txt cert.cer");
				// Placeholder shown only when _caList is empty. Its text shows the expected
				// Server\CAName shape of a config string, which differs from the French
				// placeholder.
				if (_caList.Count == 0)
					sb.AppendLine("    certreq -submit -config \"<Server\\CAName>\" csr.txt cert.cer");
				sb.AppendLine("    certreq -accept cert.cer                # Step 3: Install the issued certificate");
				sb.AppendLine("ℹ Use certreq -retrieve <RequestID> to retrieve a certificate issued from a pending request.");
				sb.AppendLine();
				sb.AppendLine("## Certificate Format Conversion");
				sb.AppendLine("    certutil -encode cert.cer cert.pem          # DER to PEM (Base64)");
				sb.AppendLine("    certutil -decode cert.pem cert.cer          # PEM to DER (Binary)");
				sb.AppendLine("    certutil -exportpfx My <thumbprint> cert.pfx  # Export Personal cert as PKCS#12");
			}
			return sb.ToString();
		}

		/// <summary>
		/// Returns the offline root CA access procedure. Apart from the list of root CAs, the
		/// content is fixed text.
		/// </summary>
		private string DocBuild_OfflineAccess(
			string org, string date, bool fr)
		{
			var sb = new System.Text.StringBuilder();
			// Filters once, before the language branch, so that both branches list the same CAs.
			// Matching is a case-insensitive substring test on CAName: "Corp-ROOT-CA" and
			// "RootCA01" are included, while "Corp-Issuing-CA" is not. The result is materialized
			// with ToList so that Count can be checked before enumerating.
			var rootCAs = _caList.Where(c =>
				c.CAName.Contains("Root",
				StringComparison.OrdinalIgnoreCase))
				.ToList();

			if (fr)
			{
				sb.AppendLine("# Procédure d’accès à l’AC racine hors ligne");
				sb.AppendLine($"Organisation\u00A0: {org}   |   Généré le\u00A0: {date}");
				sb.AppendLine();
				sb.AppendLine("⚠ DOCUMENT CONFIDENTIEL — Stocker dans un emplacement sécurisé séparé du support AC.");
				sb.AppendLine();
				sb.AppendLine("## Autorités de certification racines hors ligne");
				// With no name matching "Root", the section falls back to a note asking for the
				// list to be completed by hand instead of leaving an empty heading.
				if (rootCAs.Count > 0)
				{
					foreach (var ca in rootCAs)
					{
						sb.AppendLine($"• {ca.CAName}");
						// The server sub-bullet is written only when ServerName has visible
						// characters. A null, empty or whitespace name prints just the CA bullet,
						// so no "Serveur :" line with an empty value appears.
						if (!string.IsNullOrWhiteSpace(ca.ServerName))
							sb.AppendLine($"  • Serveur\u00A0: {ca.ServerName}");
					}
				}
				else
				{
					sb.AppendLine("ℹ Aucune AC racine découverte — à compléter manuellement.");
				}
				sb.AppendLine();
				sb.AppendLine("## Prérequis à l’activation");
				sb.AppendLine("• Au moins deux (2) personnes autorisées présentes (approbation multi-personnes)");
				sb.AppendLine("• Formulaire de registre d’accès préparé et disponible pour signature");
				sb.AppendLine("• Justification documentée et approuvée par le responsable PKI");
				sb.AppendLine("• Clés et codes d’accès physiques récupérés auprès des gardiens désignés");
				sb.AppendLine();
				sb.AppendLine("## Procédure d’accès physique");
				sb.AppendLine("1. Contacter les deux gardiens de clés désignés et confirmer leur disponibilité");
				sb.AppendLine("2. Accéder à l’emplacement de stockage sécurisé (coffre-fort, salle sécurisée)");
				sb.AppendLine("3. Consigner l’heure d’accès, les noms des personnes présentes et la justification dans le registre physique");
				sb.AppendLine("4. Récupérer le support AC (serveur, clé USB ou HSM)");
				sb.AppendLine();
				sb.AppendLine("## Procédure de démarrage de l’AC");
				sb.AppendLine("1. Connecter le support à un réseau isolé si nécessaire");
				sb.AppendLine("2. Démarrer le système et se connecter avec les identifiants AC");
				sb.AppendLine("3. Vérifier l’intégrité de la base de données avant toute opération");
				sb.AppendLine("    certutil -config \".\" -cainfo");
				sb.AppendLine();
				sb.AppendLine("## Opérations autorisées");
				sb.AppendLine("• Signature d’un certificat d’AC émettrice (renouvellement ou nouvelle AC)");
				sb.AppendLine("• Publication de la LRC de l’AC racine\u00A0: certutil -config \".\" -crl");
				sb.AppendLine("• Révocation d’urgence d’une AC émettrice en cas de compromission");
				sb.AppendLine("• Sauvegarde de la base de données et de la clé privée");
				sb.AppendLine();
				sb.AppendLine("## Procédure d’arrêt");
				sb.AppendLine("1. Terminer toutes les opérations planifiées et vérifier les résultats");
				sb.AppendLine("2. Arrêter proprement le système d’exploitation");
				sb.AppendLine("3. Remettre le support en stockage sécurisé");
				sb.AppendLine("4. Consigner l’heure de fermeture et signer le registre d’accès");
				sb.AppendLine("5. Remettre les clés d’accès physiques aux gardiens respectifs");
			}
			else
			{
				sb.AppendLine("# Offline Root CA Access Procedure");
				sb.AppendLine($"Organization: {org}   |   Generated: {date}");
				sb.AppendLine();
				sb.AppendLine("⚠ CONFIDENTIAL DOCUMENT — Store in a secure location separate from the CA media.");
				sb.AppendLine();
				sb.AppendLine("## Offline Root Certificate Authorities");
				// Same root list logic as the French branch, reusing the rootCAs list computed
				// before the branch.
				if (rootCAs.Count > 0)
				{
					foreach (var ca in rootCAs)
					{
						sb.AppendLine($"• {ca.CAName}");
						// As in the French branch, a blank ServerName suppresses the server
						// sub-bullet.
						if (!string.IsNullOrWhiteSpace(ca.ServerName))
							sb.AppendLine($"  • Server: {ca.ServerName}");
					}
				}
				else
				{
					sb.AppendLine("ℹ No root CAs discovered — complete manually.");
				}
				sb.AppendLine();
				sb.AppendLine("## Prerequisites for Activation");
				sb.AppendLine("• At least two (2) authorized personnel present (multi-person authorization requirement)");
				sb.AppendLine("• Access register form prepared and available for signing");
				sb.AppendLine("• Written justification approved by the Lordalin");
				sb.AppendLine("• Physical access keys retrieved from designated custodians");
				sb.AppendLine();
				sb.AppendLine("## Physical Access Procedure");
				sb.AppendLine("1. Contact both designated key custodians and confirm availability");
				sb.AppendLine("2. Access the secure storage location (vault, locked server room, or safe)");
				sb.AppendLine("3. Record access time, all persons present, and justification in the physical log");
				sb.AppendLine("4. Retrieve the CA media (server hardware, USB key, or HSM)");
				sb.AppendLine();
				sb.AppendLine("## CA Boot Procedure");
				sb.AppendLine("1. Connect media to an isolated network segment if network access is required");
				sb.AppendLine("2. Power on the system and log in with CA administrator credentials");
				sb.AppendLine("3. Verify database integrity before any operations:");
				sb.AppendLine("    certutil -config \".\" -cainfo");
				sb.AppendLine();
				sb.AppendLine("## Permitted Operations");
				sb.AppendLine("• Signing an Issuing CA certificate (renewal or new subordinate CA)");
				sb.AppendLine("• Publishing the Root CA CRL: certutil -config \".\" -crl");
				sb.AppendLine("• Emergency revocation of an Issuing CA in case of key compromise");
				sb.AppendLine("• Backup of the CA database and private key");
				sb.AppendLine();
				sb.AppendLine("## Shutdown Procedure");
				sb.AppendLine("1. Complete all planned operations and verify results");
				sb.AppendLine("2. Gracefully shut down the CA operating system");
				sb.AppendLine("3. Return the CA media to secure storage");
				sb.AppendLine("4. Record shutdown time and have all witnesses sign the access log");
				sb.AppendLine("5. Return physical access keys to respective custodians");
				// This retention note exists only in the English branch, so the French document
				// ends at the key-return step.
				sb.AppendLine("ℹ Maintain completed access logs for at least 7 years for audit purposes.");
			}
			return sb.ToString();
		}

		/// <summary>
		/// Returns the disaster recovery overview. An environment summary is built from _caList,
		/// and scenarios, priorities, time targets and in-app navigation are written as fixed
		/// bilingual text.
		/// </summary>
		private string DocBuild_DrOverview(
			string org, string date, bool fr)
		{
			// Local helper that picks one of two literal strings according to the captured fr
			// flag. Every bilingual line in this method goes through it, so the English text is
			// always the first argument and the French text the second.
			string T(string en, string fr2) =>
				fr ? fr2 : en;

			var sb = new System.Text.StringBuilder();
			sb.AppendLine(T(
				"# PKI Disaster Recovery — Overview",
				"# Reprise après sinistre PKI — Vue d'ensemble"));
			// The header is assembled from two T calls so that the labels translate while org and
			// date are inserted unchanged.
			sb.AppendLine(
				$"{T("Organization","Organisation")}: {org}   |   " +
				$"{T("Generated","Généré le")}: {date}");
			sb.AppendLine();
			sb.AppendLine(T(
				"⚠ This document provides a high-level overview of the PKI " +
				"disaster recovery posture for this environment. For component-specific " +
				"rebuild procedures, use the Recovery Guides section " +
				"(CA Deployment, CEWS, CEPS, NDES, OCSP, CDP). " +
				"For the incident response plan, use Documentation > PKI Guides > Security Guide.",
				"⚠ Ce document fournit une vue d'ensemble de la posture de reprise après sinistre PKI " +
				"pour cet environnement. Pour les procédures de reconstruction par composant, " +
				"utilisez la section Guides de récupération. " +
				"Pour le plan de réponse aux incidents, consultez Documentation > Guides PKI > Guide de sécurité."));
			sb.AppendLine();

			sb.AppendLine(T(
				"## Environment Summary",
				"## Résumé de l'environnement"));
			// Lists every discovered CA with its config string and a role. When the list is empty,
			// a single note asks for the CA scan instead.
			if (_caList.Count > 0)
			{
				foreach (var ca in _caList)
				{
					// Role comes from the same name test used elsewhere: a CA named "Corp Root CA"
					// is labelled Root CA, and any name without "Root" is labelled Issuing CA. No
					// other role is ever produced.
					string roleDescription = ca.CAName.Contains("Root",
						StringComparison.OrdinalIgnoreCase) ?
						T("Root CA", "AC Racine") :
						T("Issuing CA", "AC Émettrice");
					sb.AppendLine($"  • {ca.CAName}  —  {ca.CAConfig}  —  {roleDescription}");
				}
			}
			else
			{
				sb.AppendLine(T(
					"  ℹ No CAs discovered — run the CA scan.",
					"  ℹ Aucune AC découverte — lancez l'analyse des AC."));
			}
			sb.AppendLine();

			// The braces below open a plain block that limits the column widths and the Row helper
			// to the scenario table.
			sb.AppendLine(T(
				"## Disaster Scenarios and Response",
				"## Scénarios de sinistre et réponses"));
			{
				// Fixed column widths in characters. When every cell fits, each row is
				// 2+38+3+46+3+42+2 = 136 characters, so the pipes line up in a monospaced view.
				int w1 = 38, w2 = 46, w3 = 42;
				// PadRight only pads and never truncates, so a cell longer than its width pushes
				// the later pipes of that row to the right. The longest current cells still fit:
				// the last English guide cell is 40 characters against 42, and the longest French
				// impact cell is 41 against 46.
				string Row(string a, string k, string v) =>
					$"| {a.PadRight(w1)} | {k.PadRight(w2)} | {v.PadRight(w3)} |";

				// The header row passes "Impact" directly instead of through T, because the word
				// is the same in both languages.
				sb.AppendLine(Row(
					T("Scenario","Scénario"),
					"Impact",
					T("Primary Guide","Guide principal")));

				sb.AppendLine(Row(
					T("CA server hardware failure","Panne matérielle serveur AC"),
					T("No certificate issuance/revocation","Aucune émission/révocation de certificats"),
					T("CA Deployment Recovery Guide","Guide de récupération AC")));

				sb.AppendLine(Row(
					T("CA database corruption","Corruption base de données AC"),
					T("Same as above + potential data loss","Idem + perte de données potentielle"),
					T("CA Deployment Recovery Guide","Guide de récupération AC")));

				sb.AppendLine(Row(
					T("CA private key compromise","Compromission clé privée AC"),
					T("All issued certs untrusted","Tous les certificats émis non fiables"),
					T("Security Guide — Key Compromise","Guide sécurité — Compromission")));

				sb.AppendLine(Row(
					T("CRL publication failure","Échec publication LRC"),
					T("Revocation validation fails","Validation de révocation échoue"),
					T("CDP Deployment Guide","Guide CDP")));

				sb.AppendLine(Row(
					T("CEWS/NDES service failure","Panne service CEWS/NDES"),
					T("Enrollment fails for SCEP/web clients","Inscription SCEP/web impossible"),
					T("CEWS/NDES Recovery Guide","Guide récupération CEWS/NDES")));

				// The last row's guide cell is a short action rather than a guide name, and it is
				// kept within the 42-character third column.
				sb.AppendLine(Row(
					T("Active Directory loss","Perte Active Directory"),
					T("Template and configuration loss","Perte modèles et configuration PKI"),
					T("Rebuild from backup + CA cert DS publish","Restauration AD + republication")));
			}
			sb.AppendLine();

			sb.AppendLine(T(
				"## Recovery Priority Order",
				"## Ordre de priorité de récupération"));
			// The numbered order below is fixed text and does not depend on which CAs were
			// discovered.
			sb.AppendLine(T(
				"In a full PKI rebuild, restore in this order to minimize cascading failures:",
				"Lors d'une reconstruction complète, restaurez dans cet ordre pour minimiser les pannes en cascade :"));
			sb.AppendLine($"  1. {T("Active Directory (prerequisite for all PKI operations)","Active Directory (prérequis pour toutes les opérations PKI)")}");
			sb.AppendLine($"  2. {T("Root CA (required to validate Issuing CA chain)","Root CA (requise pour valider la chaîne AC émettrice)")}");
			sb.AppendLine($"  3. {T("Issuing CA(s) — highest priority for certificate issuance","AC(s) émettrices — priorité maximale pour l'émission de certificats")}");
			sb.AppendLine($"  4. {T("CRL Distribution Points (CDP) — required for revocation checking","Points de distribution LRC (CDP) — requis pour la vérification de révocation")}");
			sb.AppendLine($"  5. {T("OCSP Responder (if deployed) — real-time revocation alternative","Répondeur OCSP (si déployé) — alternative temps réel à la révocation")}");
			sb.AppendLine($"  6. {T("CEWS / CEPS / NDES — enrollment services","CEWS / CEPS / NDES — services d'inscription")}");
			sb.AppendLine();

			sb.AppendLine(T(
				"## Recovery Time Objectives (RTO Targets)",
				"## Objectifs de temps de récupération (RTO cibles)"));
			sb.AppendLine(T(
				"These targets should be validated annually via a documented DR test " +
				"(see Maintenance Guide > Periodic Tasks).",
				"Ces objectifs doivent être validés annuellement via un test DR documenté " +
				"(voir Guide de maintenance > Tâches périodiques)."));
			// The duration targets are literal text appended after the translated label and are
			// the same in both languages.
			sb.AppendLine($"  {T("Issuing CA rebuild from backup","Reconstruction AC émettrice depuis sauvegarde")}: < 4h");
			sb.AppendLine($"  {T("CRL republication (manual)","Republication LRC (manuelle)")}: < 30min");
			sb.AppendLine($"  {T("Root CA activation (offline)","Activation Root CA (hors ligne)")}: < 2h {T("(depending on physical access procedure)","(selon procédure d'accès physique)")}");
			sb.AppendLine($"  {T("Full PKI rebuild (worst case)","Reconstruction PKI complète (pire cas)")}: < 24h");
			sb.AppendLine();

			sb.AppendLine(T(
				"## Recovery Guides — In-App Navigation",
				"## Guides de récupération — Navigation dans l'application"));
			// This single AppendLine carries embedded \n characters, so one call produces several
			// output lines. Only the final line break comes from AppendLine itself; the inner
			// breaks are bare line feeds regardless of Environment.NewLine.
			sb.AppendLine(T(
				"Lordalin contains component-specific recovery guides with " +
				"environment-specific commands pre-filled. Access them at:\n" +
				"  Lordalin > Documentation > Recovery Guides\n" +
				"     • CA Deployment     — full CA rebuild procedure per CA, " +
				"with certutil restore commands\n" +
				"     • CEWS Deployment   — CEWS service rebuild, IIS configuration, " +
				"app pool restoration\n" +
				"     • CEPS Deployment   — CEPS rebuild with registration authority " +
				"configuration\n" +
				"     • NDES Deployment   — NDES service rebuild including IIS and " +
				"MSCEP configuration\n" +
				"     • OCSP Deployment   — OCSP responder rebuild and template " +
				"configuration\n" +
				"     • CDP Deployment    — CRL Distribution Point IIS/file share " +
				"rebuild\n" +
				"  Select a component from the left panel, then select a specific " +
				"server to get the full rebuild document.",
				"Lordalin contient des guides de récupération spécifiques par composant " +
				"avec les commandes pré-remplies. Accédez-y via :\n" +
				"  Lordalin > Documentation > Guides de récupération\n" +
				"     • Déploiement AC    — procédure complète de reconstruction AC " +
				"avec commandes certutil\n" +
				"     • Déploiement CEWS  — reconstruction CEWS, configuration IIS, " +
				"restauration pool\n" +
				"     • Déploiement CEPS  — reconstruction CEPS avec configuration " +
				"autorité d'enregistrement\n" +
				"     • Déploiement NDES  — reconstruction NDES avec IIS et " +
				"configuration MSCEP\n" +
				"     • Déploiement OCSP  — reconstruction répondeur OCSP et " +
				"configuration des modèles\n" +
				"     • Déploiement CDP   — reconstruction du point de distribution " +
				"LRC (IIS/partage)\n" +
				"  Sélectionnez un composant dans le panneau gauche, puis un serveur " +
				"spécifique pour le document complet."));
			sb.AppendLine();

			sb.AppendLine(T(
				"## Key Documentation References",
				"## Références de documentation clés"));
			// The reference lines are written without T, so both language versions show the same
			// text.
			sb.AppendLine("    https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/backup-and-restore-the-certification-authority");
			sb.AppendLine("    https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/pki-design-guide");
			sb.AppendLine("    NIST SP 800-57 Part 1 Rev. 5 — Key Management");
			sb.AppendLine("    NIST SP 800-61 Rev. 2 — Computer Security Incident Handling Guide");
			sb.AppendLine("    ISO 22301 — Business Continuity Management Systems");
			sb.AppendLine();

			return sb.ToString();
		}

		/// <summary>
		/// Returns the printable emergency checklist. It combines fixed checkbox steps with
		/// environment values: a stored backup task name, each CA's server, config and type, and
		/// per-CA restore and CRL commands for every CA that is not a root.
		/// </summary>
		private string DocBuild_DrChecklist(
			string org, string date, bool fr)
		{
			string T(string en, string fr2) =>
				fr ? fr2 : en;

			var sb = new System.Text.StringBuilder();
			sb.AppendLine(T(
				"# PKI Disaster Recovery — Emergency Checklist",
				"# Reprise après sinistre PKI — Liste de contrôle d'urgence"));
			sb.AppendLine(
				$"{T("Organization","Organisation")}: {org}   |   " +
				$"{T("Generated","Généré le")}: {date}");
			sb.AppendLine();
			sb.AppendLine(T(
				"⚠ EMERGENCY USE — Print and keep this document in your physical PKI " +
				"disaster recovery binder. All values are specific to this environment " +
				"as assessed by Lordalin.",
				"⚠ USAGE D'URGENCE — Imprimez et conservez ce document dans votre " +
				"classeur de reprise après sinistre PKI physique. " +
				"Toutes les valeurs sont spécifiques à cet environnement tel qu'évalué " +
				"par Lordalin."));
			sb.AppendLine();

			sb.AppendLine(T(
				"## Step 1 — Assess and Contain",
				"## Étape 1 — Évaluer et confiner"));
			sb.AppendLine($"  ☐ {T("Identify which PKI component(s) are affected","Identifiez quel(s) composant(s) PKI sont affectés")}");
			sb.AppendLine($"  ☐ {T("Isolate compromised/failed server from network","Isolez le serveur compromis/défaillant du réseau")}");
			sb.AppendLine($"  ☐ {T("Notify PKI team and security team","Notifiez l'équipe PKI et l'équipe de sécurité")}");
			sb.AppendLine($"  ☐ {T("Activate emergency communication channel (see Communication Plan)","Activez le canal de communication d'urgence (voir Plan de communication)")}");
			sb.AppendLine();

			sb.AppendLine(T(
				"## Step 2 — Determine Recovery Path",
				"## Étape 2 — Déterminer le chemin de récupération"));
			sb.AppendLine($"  ☐ {T("Hardware failure only (no data loss): restore backup to new hardware","Panne matérielle uniquement (pas de perte de données) : restaurez depuis sauvegarde")}");
			sb.AppendLine($"  ☐ {T("Database corruption: restore CA database from most recent backup","Corruption de base : restaurez depuis la sauvegarde la plus récente")}");
			sb.AppendLine($"  ☐ {T("Key compromise: see Security Guide — Phase 2 (revoke CA cert immediately)","Compromission de clé : voir Guide Sécurité — Phase 2 (révoquez le certificat AC immédiatement)")}");
			sb.AppendLine();

			sb.AppendLine(T(
				"## Step 3 — Environment Reference Values",
				"## Étape 3 — Valeurs de référence de l'environnement"));
			sb.AppendLine(T(
				"Backup location:",
				"Emplacement des sauvegardes :"));
			// Reads the stored value for key "TaskNameBackupCa", passing an empty string as the
			// default.
			var taskName = AuditService.GetAppKv(
				"TaskNameBackupCa", "");
			// A null, empty or whitespace task name is shown as "(not configured)", so the line is
			// always present.
			sb.AppendLine($"  {T("Scheduled Task","Tâche planifiée")}: " +
				(!string.IsNullOrWhiteSpace(taskName) ?
					taskName :
					T("(not configured)","(non configurée)")));
			// The backup path is literal text, not read from any setting; the parenthetical tells
			// the reader that the scheduled task's own configuration may differ.
			sb.AppendLine($"  {T("Backup path","Chemin de sauvegarde")}: C:\\CABackup\\  ({T("or per scheduled task config","ou selon config tâche planifiée")})");
			sb.AppendLine();

			sb.AppendLine(T(
				"Certificate Authorities:",
				"Autorités de certification :"));
			// Unlike the offline access document, this block writes the Server line for every CA
			// even when ServerName is blank, so an undiscovered server shows as an empty value
			// after the colon.
			foreach (var ca in _caList)
			{
				sb.AppendLine($"  {ca.CAName}");
				sb.AppendLine(
					$"    {T("Server","Serveur")}  : " +
					$"{ca.ServerName}");
				sb.AppendLine(
					$"    {T("Config","Config")} : " +
					$"{ca.CAConfig}");
				// Type uses the same case-insensitive "Root" substring test, labelling matches as
				// offline roots and everything else as issuing CAs.
				sb.AppendLine(
					$"    {T("Type","Type")}   : " +
					(ca.CAName.Contains("Root",
						StringComparison.OrdinalIgnoreCase) ?
						T("Root CA (offline)","AC Racine (hors ligne)") :
						T("Issuing CA","AC Émettrice")));
			}
			// Runs only when the loop above wrote nothing, so an empty _caList still leaves a
			// visible note under the heading.
			if (_caList.Count == 0)
				sb.AppendLine($"  {T("ℹ No CAs discovered — run CA scan.","ℹ Aucune AC découverte — lancez l'analyse AC.")}");
			sb.AppendLine();

			sb.AppendLine(T(
				"## Step 4 — Rebuild Issuing CA from Backup",
				"## Étape 4 — Reconstruire l'AC émettrice depuis sauvegarde"));
			sb.AppendLine($"  ☐ {T("Install Windows Server (same version as original or newer)","Installez Windows Server (même version que l'original ou plus récent)")}");
			sb.AppendLine($"  ☐ {T("Install AD CS role: Install-WindowsFeature ADCS-Cert-Authority -IncludeManagementTools","Installez le rôle AD CS : Install-WindowsFeature ADCS-Cert-Authority -IncludeManagementTools")}");
			sb.AppendLine($"  ☐ {T("Copy backup files from secure storage to C:\\CABackup\\<CAName>","Copiez les fichiers de sauvegarde depuis le stockage sécurisé")}");
			// Generates the restore commands only for CAs whose names lack "Root". If every CA is
			// a root, or the list is empty, this step shows just the generic checkboxes around it.
			foreach (var ca in _caList.Where(c =>
				!c.CAName.Contains("Root",
				StringComparison.OrdinalIgnoreCase)))
			{
				// Spaces in the CA name become underscores to form the backup folder. For example,
				// "Corp Issuing CA" gives certutil -restore C:\CABackup\Corp_Issuing_CA. Only
				// spaces are replaced; other characters pass through unchanged.
				sb.AppendLine(
					$"  ☐ certutil -restore C:\\CABackup\\" +
					$"{ca.CAName.Replace(" ","_")}");
				// The same underscore form names the key file placeholder, for example
				// <Corp_Issuing_CA_key.pfx>, so the folder and the PFX name stay in step for each
				// CA.
				sb.AppendLine(
					$"    certutil -importPFX <{ca.CAName.Replace(" ","_")}_key.pfx>");
				// The subordinate type is fixed for every CA selected by the filter above, since
				// only names without "Root" reach this loop.
				sb.AppendLine(
					"    Install-AdcsCertificationAuthority -CAType EnterpriseSubordinateCA -Force");
			}
			sb.AppendLine($"  ☐ {T("Start certsvc and verify the CA is operational","Démarrez certsvc et vérifiez que l'AC est opérationnelle")}");
			sb.AppendLine($"  ☐ {T("Publish a fresh CRL immediately","Publiez une LRC fraîche immédiatement")}");
			// Repeats the filter from the restore loop so that exactly the same non-root CAs get a
			// CRL publish command. The quoted CAConfig keeps config strings containing spaces as
			// one argument. If either predicate is changed, the other must be changed with it.
			foreach (var ca in _caList.Where(c =>
				!c.CAName.Contains("Root",
				StringComparison.OrdinalIgnoreCase)))
			{
				sb.AppendLine($"    certutil -config \"{ca.CAConfig}\" -crl");
			}
			sb.AppendLine();

			sb.AppendLine(T(
				"## Step 5 — Post-Recovery Verification",
				"## Étape 5 — Vérification post-récupération"));
			sb.AppendLine($"  ☐ {T("Lordalin: Operations > Health Monitor — all CAs green","Lordalin : Opérations > Moniteur de santé — toutes les AC vertes")}");
			sb.AppendLine($"  ☐ {T("Lordalin: Operations > Health Monitor > AIA/CDP — all URLs reachable","Lordalin : Opérations > Moniteur de santé > AIA/CDP — toutes les URL accessibles")}");
			sb.AppendLine($"  ☐ {T("Test certificate enrollment from a client workstation","Testez l'inscription de certificat depuis un poste client")}");
			sb.AppendLine($"  ☐ {T("Run Lordalin full assessment and archive results","Lancez une évaluation complète Lordalin et archivez les résultats")}");
			sb.AppendLine($"  ☐ {T("Document the incident and recovery timeline","Documentez l'incident et la chronologie de récupération")}");
			sb.AppendLine();
			// The references block is written without T, so the French checklist also ends with
			// these English lines.
			sb.AppendLine("References: https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/backup-and-restore-the-certification-authority");
			sb.AppendLine("            https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/pki-design-guide");
			sb.AppendLine("            NIST SP 800-61 Rev. 2 — Computer Security Incident Handling Guide");
			sb.AppendLine();

			return sb.ToString();
		}
	}
}
