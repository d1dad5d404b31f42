using ClosedXML.Excel;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using DocumentFormat.OpenXml.Presentation;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Xml.XPath;
using Microsoft.Win32;
using System.Net.Sockets;
using System.Runtime.Versioning;

namespace Lordalin {
    public partial class MainForm : Form {
        
        // French descriptions for CA registry settings
        private static Dictionary<string, string> CaRegistryDescFr() => new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            // ── Certificate Revocation List (CRL) Settings ───────────────────────────
            ["CRLPeriod"] = "Spécifie l'unité de temps de l'intervalle de publication de la CRL de base. " +
                            "Valeurs valides : Hours, Days, Weeks, Months, Years.\n\n" +
                            "Associé à CRLPeriodUnits pour définir la fréquence à laquelle la CA publie une nouvelle CRL de base.",
            ["CRLPeriodUnits"] = "Nombre d'unités de temps entre deux publications de CRL de base. " +
                                 "Associé à CRLPeriod.\n\nExemple : CRLPeriodUnits=1 + CRLPeriod=Weeks → publie une nouvelle CRL chaque semaine.",
            ["CRLDeltaPeriod"] = "Spécifie l'unité de temps des publications de CRL delta. " +
                                 "Valeurs valides : Hours, Days, Weeks, Months, Years.\n\n" +
                                 "Définissez CRLDeltaPeriodUnits à 0 pour désactiver les CRL delta.",
            ["CRLDeltaPeriodUnits"] = "Nombre d'unités de temps entre deux publications de CRL delta. " +
                                      "Définissez à 0 pour désactiver entièrement la publication des CRL delta.",
            ["CRLOverlapPeriod"] = "Spécifie l'unité de temps de la période de chevauchement de la CRL — combien de temps " +
                                   "avant l'échéance de la prochaine CRL la CA publie un remplacement. " +
                                   "Garantit l'absence d'interruption dans la couverture de la CRL.",
            ["CRLOverlapPeriodUnits"] = "Nombre d'unités de temps de la période de chevauchement de la CRL. " +
                                        "Le chevauchement doit être au moins aussi long que le délai de propagation le plus long attendu vers tous les emplacements CDP.",
            ["CRLDeltaOverlapPeriod"] = "Spécifie l'unité de temps de la période de chevauchement de la CRL delta.",
            ["CRLDeltaOverlapPeriodUnits"] = "Nombre d'unités de temps de la période de chevauchement de la CRL delta.",
            ["CRLPublicationURLs"] =
                "Liste REG_MULTI_SZ d'entrées de point de distribution de CRL (CDP). Chaque ligne est :\n\n" +
                "  <flags>:<URL>\n\n" +
                "── Indicateurs de publication (masque binaire additif) ────────────────\n" +
                "  1  (0x01)  Publier la CRL de base à cet emplacement\n" +
                "  2  (0x02)  Inclure l'URL dans l'extension CDP des certificats émis\n" +
                "  4  (0x04)  Inclure l'URL dans l'extension CDP de la CRL publiée elle-même\n" +
                "  8  (0x08)  Inclure l'URL dans l'extension Issuing Distribution Point (IDP)\n" +
                "  64 (0x40)  Publier la CRL delta à cet emplacement\n" +
                "  128 (0x80) Inclure l'URL dans l'extension IDP de la CRL delta\n\n" +
                "Valeurs combinées courantes :\n" +
                "  3   = 1+2   Chemin fichier/UNC — publier la CRL de base + l'intégrer au certificat\n" +
                "  6   = 2+4   URL HTTP — intégrer au certificat et dans la CRL elle-même\n" +
                "  65  = 1+64  Fichier/UNC — publier à la fois la CRL de base et la CRL delta\n" +
                "  67  = 1+2+64 Fichier/UNC — publier les deux, intégrer l'URL de la CRL de base au certificat\n\n" +
                "── Variables de modèle d'URL ──────────────────────────\n" +
                "  %1   ServerDNSName      — FQDN du serveur CA\n" +
                "  %2   ServerShortName    — Nom NetBIOS du serveur CA\n" +
                "  %3   SanitizedName      — Nom de la CA avec les caractères spéciaux remplacés\n" +
                "  %6   ConfigContainer    — DN de configuration AD\n" +
                "  %7   CATruncatedName    — Nom de la CA tronqué à ≤32 caractères\n" +
                "  %8   CRLNameSuffix      — Vide pour la CRL de base ; suffixe de révision pour les CRL réémises\n" +
                "  %9   DeltaCRLAllowed    — '+' lorsque la CRL delta est activée, sinon vide\n" +
                "  %10  DSCDPAttribute     — Attribut LDAP utilisé pour la publication CDP\n" +
                "  %11  DSObjectClass      — Classe d'objet LDAP du conteneur CDP\n\n" +
                "Exemples d'entrées :\n" +
                "  65:C:\\CertEnroll\\%3%8%9.crl   ← publication fichier local (base + delta)\n" +
                "  6:http://pki.corp.com/%3%8%9.crl ← URL HTTP dans le certificat et la CRL",
            ["CRLAttemptRepublish"] = "Lorsqu'elle est définie à 1, la CA tente de republier la CRL au démarrage même " +
                                      "si son renouvellement n'est pas encore dû. Utile après la restauration d'une CA à partir d'une sauvegarde.",
            ["CRLEditFlags"] = "Masque binaire contrôlant le comportement d'édition de la CRL.\n" +
                               "  0x00000001 (EDITF_ENABLEREQUESTSTEXTENSION) – publier les extensions de requête dans la CRL\n" +
                               "  0x00010000 (EDITF_DISABLEEXTENDEDRDN) – désactiver le DN relatif étendu dans la CRL\n" +
                               "Normalement laissé à la valeur par défaut.",
            ["CRLNextPublish"] = "Valeur FILETIME enregistrant le moment où la CA publiera la prochaine CRL. " +
                                 "Géré automatiquement par la CA ; il n'est pas recommandé de la modifier directement.",

            // ── CA Certificate (AIA) Publication ────────────────────────────────────
            ["CACertPublicationURLs"] =
                "Liste REG_MULTI_SZ d'entrées Authority Information Access (AIA). Chaque ligne est :\n\n" +
                "  <flags>:<URL>\n\n" +
                "── Indicateurs de publication (masque binaire additif) ────────────────\n" +
                "  1  (0x01)  Publier le fichier de certificat de la CA à cet emplacement\n" +
                "  2  (0x02)  Inclure l'URL dans l'extension AIA des certificats émis\n" +
                "  32 (0x20)  Inclure l'URL comme localisateur OCSP dans l'extension AIA\n\n" +
                "Valeurs combinées courantes :\n" +
                "  1   Chemin fichier/UNC — publier uniquement le fichier de certificat de la CA\n" +
                "  2   URL HTTP — intégrer l'URL de téléchargement du certificat de la CA dans les certificats émis\n" +
                "  3   = 1+2   Publication par chemin de fichier + intégration de l'URL dans les certificats\n" +
                "  32  URL OCSP — intégrer comme URL de répondeur OCSP dans les certificats émis\n\n" +
                "── Variables de modèle d'URL ──────────────────────────\n" +
                "  %1   ServerDNSName      — FQDN du serveur CA\n" +
                "  %2   ServerShortName    — Nom NetBIOS du serveur CA\n" +
                "  %3   SanitizedName      — Nom de la CA avec les caractères spéciaux remplacés\n" +
                "  %4   CertificateName    — Nom de la CA assaini + suffixe de séquence\n" +
                "                           (par ex. '_0' pour le premier certificat, '_1' pour le renouvellement)\n" +
                "  %6   ConfigContainer    — DN de configuration AD\n" +
                "  %7   CATruncatedName    — Nom de la CA tronqué à ≤32 caractères\n" +
                "  %11  DSObjectClass      — Classe d'objet LDAP du conteneur AIA\n\n" +
                "Exemples d'entrées :\n" +
                "  1:C:\\CertEnroll\\%1_%3%4.crt     ← publication fichier local\n" +
                "  2:http://pki.corp.com/%1_%3%4.crt ← URL HTTP dans l'AIA du certificat\n" +
                "  32:http://ocsp.corp.com/ocsp       ← URL du répondeur OCSP",

            // ── Certificate Validity Period ──────────────────────────
            ["ValidityPeriod"] = "Spécifie l'unité de temps de la période de validité par défaut des certificats émis par cette CA. " +
                                 "Valeurs valides : Hours, Days, Weeks, Months, Years.\n\n" +
                                 "Remarque : les modèles de certificat peuvent remplacer cette valeur par leur propre période de validité, " +
                                 "à condition qu'elle ne dépasse pas le paramètre de la CA.",
            ["ValidityPeriodUnits"] = "Nombre d'unités de temps de la période de validité par défaut des certificats. " +
                                      "Il s'agit de la validité maximale que la CA émettra ; les modèles peuvent spécifier une période plus courte.",
            ["ClockSkewMinutes"] = "Nombre de minutes de décalage d'horloge que la CA tolère lors de la validation des requêtes de certificat. " +
                                   "La valeur par défaut est de 10 minutes. Augmentez-la dans les environnements à synchronisation horaire médiocre, mais gardez-la aussi basse que possible.",

            // ── Audit & Logging ───────────────────────────────────────────────────────────
            ["AuditFilter"] =
                "Masque binaire des opérations de la CA qui génèrent des événements d'audit de sécurité Windows.\n" +
                "  0   = Aucun audit\n" +
                "  1   = Démarrage/Arrêt du service CA\n" +
                "  2   = Sauvegarde/Restauration de la base de données de la CA\n" +
                "  4   = Émission de certificat\n" +
                "  8   = Révocation de certificat\n" +
                "  16  = Requête de certificat en attente\n" +
                "  32  = Modification de la configuration de la CA\n" +
                "  64  = Modification des paramètres de sécurité de la CA\n" +
                "  127 = Tous les événements (recommandé)\n\n" +
                "Nécessite également l'activation de la stratégie d'audit « Accès aux objets » et de la stratégie d'audit propre à la CA.",
            ["LogLevel"] = "Contrôle le niveau de détail des événements de la CA écrits dans le journal d'événements d'application Windows.\n" +
                           "  0 = Erreurs uniquement\n" +
                           "  1 = Erreurs et avertissements\n" +
                           "  2 = Erreurs, avertissements et informations\n" +
                           "  3 = Informations étendues\n" +
                           "  4 = Détaillé (débogage)\n\n" +
                           "La valeur par défaut est 0. Augmentez-la temporairement pour le dépannage ; les valeurs élevées génèrent un volume de journaux important.",

            // ── Policy Module (PolicyModules sub-key) ───────────────────
            ["Active"] = "Nom de la configuration du module de stratégie de la CA active sous la sous-clé PolicyModules. " +
                         "Pour le module de stratégie Microsoft par défaut, il s'agit de 'CertificateAuthority_MicrosoftDefault.Policy'. " +
                         "Modifier cette valeur change le module de stratégie actif.",

            // ── CA identity and configuration ──────────────────────
            ["CAServerName"] = "Nom d'hôte NetBIOS ou DNS du serveur exécutant cette CA. Défini lors de l'installation de la CA " +
                               "et utilisé dans diverses URL et extensions de certificat générées par la CA. Ne pas modifier manuellement.",
            ["CommonName"] = "Le Common Name (CN) de cette CA, tel que spécifié lors de l'installation. " +
                             "Utilisé comme CN du sujet du certificat de la CA et lors de la publication dans AD DS. Ne pas modifier manuellement après l'installation.",
            ["CAType"] = "Type numérique de cette CA :\n" +
                         "  0 = Enterprise Root CA\n" +
                         "  1 = Enterprise Subordinate CA\n" +
                         "  3 = Standalone Root CA\n" +
                         "  4 = Standalone Subordinate CA\n\n" +
                         "Défini au moment de l'installation ; ne pas modifier.",
            ["CACertHash"] = "Empreinte SHA-1 du certificat de signature actuel de la CA. Utilisée en interne pour localiser la clé de la CA. Ne pas modifier.",
            ["CACertFileName"] = "Chemin du système de fichiers où le fichier de certificat de la CA (.crt) a été exporté pour la dernière fois. À titre informatif ; ne pas modifier.",
            ["CAXchgCertHash"] = "Empreinte SHA-1 du certificat CAExchange actuel détenu par cette CA.\n\n" +
                                  "Lié au modèle CAExchange intégré à toutes les Enterprise CA Microsoft. L'empreinte correspond généralement " +
                                  "à celle du certificat CAExchange actuel émis à la CA lors du lancement de PKIView.msc. Cette empreinte peut être effacée pour forcer l'émission d'un nouveau certificat CAExchange pour PKIView.msc.\n\n" +
                                  "Pour forcer la réémission : supprimez cette valeur, puis redémarrez CertSvc. La CA demandera automatiquement " +
                                  "un nouveau certificat CAExchange à elle-même au prochain démarrage.",
            ["CAXchgCertCount"] = "Nombre de certificats CAExchange qui ont été émis à cette CA et qui sont stockés dans son magasin de certificats personnel. " +
                                   "Normalement 1 (le certificat actuel). S'incrémente à chaque renouvellement ou réémission du certificat CAExchange. Géré automatiquement ; ne pas modifier directement.",
            ["CAXchgSerialNumber"] = "Numéro de série du dernier certificat CAExchange émis détenu par cette CA. Utilisé en interne pour localiser le certificat correct dans le magasin de la CA. " +
                                      "Effacé automatiquement lorsque CAXchgCertHash est supprimé pour déclencher une réémission. Ne pas modifier directement.",
            ["CAXchgValidityPeriod"] = "Unité de temps de la période de validité des certificats CAExchange émis par cette CA. Valeurs valides : Hours, Days, Weeks, Months, Years.\n\n" +
                                        "Associé à CAXchgValidityPeriodUnits. Par défaut, la même période que la validité des certificats standard de la CA. " +
                                        "Le certificat CAExchange ne doit pas survivre au certificat de la CA.",
            ["CAXchgValidityPeriodUnits"] = "Nombre d'unités de temps de la période de validité du certificat CAExchange. Associé à CAXchgValidityPeriod.\n\n" +
                                             "Exemple : CAXchgValidityPeriodUnits=1 + CAXchgValidityPeriod=Years → certificats CAExchange valides 1 an.",
            ["CAXchgOverlapPeriod"] = "Unité de temps de la période de chevauchement de renouvellement du certificat CAExchange — combien de temps avant l'expiration la CA renouvellera de manière proactive son certificat CAExchange. " +
                                       "Valeurs valides : Hours, Days, Weeks, Months, Years.\n\n" +
                                       "Associé à CAXchgOverlapPeriodUnits.",
            ["CAXchgOverlapPeriodUnits"] = "Nombre d'unités de temps de la période de chevauchement de renouvellement du certificat CAExchange. Associé à CAXchgOverlapPeriod.\n\n" +
                                            "Exemple : CAXchgOverlapPeriodUnits=4 + CAXchgOverlapPeriod=Weeks → renouveler le certificat CAExchange 4 semaines avant son expiration.",
            ["DBDirectory"] = "Chemin vers la base de données de certificats et de CRL de la CA (fichier .edb). Défini au moment de l'installation. " +
                               "Modifier ce chemin nécessite une sauvegarde complète, une restauration vers le nouvel emplacement et une modification du registre — utilisez plutôt la console de gestion de la CA.",
            ["DBLogDirectory"] = "Chemin vers les fichiers journaux de transactions de la base de données de la CA. Conservés sur un volume distinct de la base de données dans les environnements à fort volume, pour des raisons de performance et de récupérabilité.",
            ["DBSystemDirectory"] = "Chemin vers les fichiers système ESE (Extensible Storage Engine) utilisés par la base de données de la CA.",
            ["DBTempDirectory"] = "Chemin vers les fichiers temporaires de la base de données utilisés pendant le fonctionnement et la maintenance de la CA.",
            ["SharedFolder"] = "Chemin UNC ou local du dossier partagé utilisé pour publier les fichiers de CRL et de certificat de la CA vers un emplacement CDP/AIA de partage de fichiers. " +
                               "Correspond au chemin de publication 'file://' dans CRLPublicationURLs.",
            ["DSConfigDN"] = "Nom unique (DN) du contexte de nommage Configuration d'Active Directory (par ex. CN=Configuration,DC=contoso,DC=com). " +
                              "Utilisé par la CA pour publier les certificats et les CRL dans AD DS. Défini automatiquement ; ne pas modifier.",
            ["DSDomainDN"] = "Nom unique (DN) du contexte de nommage Domaine d'Active Directory (par ex. DC=contoso,DC=com). " +
                             "Utilisé pour la publication et les chemins CDP/AIA LDAP. Défini automatiquement ; ne pas modifier.",
            ["ForceUTF8DirectoryString"] = "Lorsqu'elle est définie à 1, force la CA à encoder tous les attributs DirectoryString (Subject, Issuer) en UTF-8 plutôt qu'en PrintableString/BMPString par défaut. Nécessaire pour les caractères non ASCII dans les noms de sujet.",
            ["LoadDefaultTemplates"] = "Lorsqu'elle est définie à 1, la CA charge les modèles de certificat Windows intégrés au démarrage. Définissez à 0 pour empêcher le chargement automatique des modèles par défaut sur une CA vierge.\n\nRemarque : cela n'affecte que le chargement initial — les modèles déjà publiés dans AD ne sont pas concernés.",
            ["EnforceX500NameLengths"] = "Lorsqu'elle est définie à 1, applique les limites de longueur maximale des attributs X.500 dans les noms de sujet (par ex. CN ≤ 64 caractères). La définir à 0 assouplit ces limites pour la compatibilité avec des applications héritées.",
            ["RenewalKeyLength"] = "Longueur de clé en bits à utiliser lors du renouvellement du certificat de la CA avec une nouvelle paire de clés. " +
                                    "Valeurs courantes : 2048, 4096. S'applique à RSA ; pour ECC, le type de clé est contrôlé séparément.",
            ["RenewalSignatureAlgorithm"] = "OID ou nom convivial de l'algorithme de signature à utiliser pour signer le nouveau certificat de la CA lors du renouvellement (par ex. SHA256RSA, SHA384RSA). " +
                                             "Par défaut, le même algorithme que le certificat actuel de la CA.",
            ["AlternateSignatureAlgorithm"] = "Contrôle le remplissage de signature PKCS#1 pour RSA :\n" +
                                               "  0 = Remplissage PKCS#1 v1.5 (par défaut, largement compatible)\n" +
                                               "  1 = Remplissage PKCS#1 v2.1 / PSS (plus robuste mais moins compatible)\n\n" +
                                               "Ne modifiez cette valeur que si toutes les parties de confiance prennent en charge PSS.",
            ["SignatureAlgorithm"] = "OID de l'algorithme de signature actuellement utilisé par la CA pour signer les certificats et les CRL. Défini au moment de l'installation/du renouvellement. Ne pas modifier directement.",
            ["InterfaceFlags"] = "Masque binaire contrôlant l'interface DCOM/RPC de la CA.\n" +
                                  "  0x00000001 = Désactiver l'interface DCOM\n" +
                                  "  0x00000400 = Refuser l'accès aux demandeurs distants\n" +
                                  "  0x00000200 = Imposer le chiffrement des connexions\n\n" +
                                  "La valeur par défaut est 0 (toutes les interfaces activées). Restreignez avec prudence — cela casse la gestion à distance par certutil et MMC.",
            ["MaxIncomingMessageSize"] = "Taille maximale en octets d'un message RPC unique que la CA acceptera. " +
                                          "0 = illimité (par défaut). Définissez une valeur positive pour vous protéger contre les attaques par requêtes surdimensionnées. Limite typique : 65536.",
            ["MaxIncomingAllocSize"] = "Mémoire maximale en octets que la CA allouera pour traiter une requête entrante. " +
                                        "Complète MaxIncomingMessageSize. 0 = illimité.",
            ["RequestDisposition"] = "Disposition par défaut des requêtes de certificat entrantes lorsqu'aucune règle de modèle ne la remplace :\n" +
                                      "  1 = Émettre immédiatement (approbation automatique)\n" +
                                      "  2 = Mettre en attente (nécessite l'approbation manuelle d'un administrateur)\n\n" +
                                      "Les Enterprise CA définissent généralement cette valeur à 1 (les modèles contrôlent l'émission). Les Standalone CA utilisent 2 par défaut.",
            ["EditFlags"] = "Masque binaire des indicateurs d'édition du module de stratégie qui modifient le comportement d'émission de la CA.\n" +
                             "\nBits couramment référencés :\n" +
                             "  0x00000001 EDITF_REQUESTEXTENSIONLIST – autoriser l'enrôlé à spécifier des extensions\n" +
                             "  0x00000002 EDITF_DISABLEEXTENSIONLIST – désactiver toutes les extensions de la requête\n" +
                             "  0x00000010 EDITF_ATTRIBUTESUBJECTALTNAME2 – traiter le SAN depuis l'attribut de la requête\n" +
                             "  0x00000040 EDITF_ATTRIBUTEENDDATE – honorer l'attribut de date de fin de la requête\n" +
                             "  0x00010000 EDITF_DISABLEOLDOSCNAMES – désactiver les formats de noms d'OS hérités\n\n" +
                             "Modifiez avec une extrême prudence — des indicateurs incorrects peuvent activer un comportement d'émission dangereux (par ex. ESC6 lorsque EDITF_ATTRIBUTESUBJECTALTNAME2 est défini sans restrictions de SAN au niveau du modèle).",
            ["KRAFlags"] = "Masque binaire des indicateurs de comportement de l'agent de récupération de clé (KRA).\n" +
                            "  0x00000001 = Enregistrer le matériel de clé chiffré dans la base de données\n" +
                            "  0x00000002 = Imposer l'archivage de clé (rejeter les requêtes qui ne présentent pas de clé)\n\n" +
                            "L'archivage de clé doit également être activé sur le modèle de certificat.",
            ["KRACount"] = "Nombre minimal de certificats KRA requis pour récupérer une clé privée archivée. Doit être ≤ KRACertCount. Une valeur de 0 désactive la récupération de clé même si des clés sont archivées.",
            ["KRACertCount"] = "Nombre de certificats KRA actuellement installés sur cette CA. " +
                                "Géré via la boîte de dialogue des propriétés de la CA ; ne pas modifier directement.",
            ["SubjectTemplate"] = "Liste séparée par des virgules des attributs de nom de sujet que la CA construit pour les certificats émis. " +
                                   "Valeurs courantes : CN, O, OU, DC, E, L, S, C.\n\n" +
                                   "Pour les Enterprise CA, les paramètres de nom de sujet du modèle contrôlent normalement cette valeur ; SubjectTemplate est la solution de repli au niveau de la CA.",
            ["LdapRevocationDNTemplate"] = "Modèle de DN LDAP utilisé pour localiser le sujet du certificat dans Active Directory afin de construire le nom de sujet. " +
                                            "Utilise %s comme espace réservé pour la valeur du SAN.",
            ["UseDefinedCACertInRequest"] = "Lorsqu'elle est définie à 1, la CA inclut son propre certificat dans les réponses PKCS#7. Requis par certains clients d'enrôlement. La valeur par défaut est 0.",
            ["ProviderName"] = "Nom du fournisseur de services cryptographiques (CSP) ou du fournisseur de stockage de clés (KSP) utilisé par la CA pour signer les certificats et les CRL. " +
                                "Généralement 'Microsoft Software Key Storage Provider' pour les clés logicielles, ou le nom du KSP HSM pour les clés protégées par matériel.",
            ["ProviderType"] = "Identifiant de type numérique du CSP CAPI hérité. 0 pour les KSP CNG. Pour RSA/AES CNG : utilisez 0. Pour les CSP RSA hérités : généralement 12 (PROV_RSA_SCHANNEL) ou 1 (PROV_RSA_FULL).",
            ["HashAlgorithm"] = "OID numérique ou identifiant d'algorithme de l'algorithme de hachage utilisé par le CSP lors de la signature. Pour les fournisseurs CNG, cette valeur est remplacée par CNGHashAlgorithm.",
            ["CNGHashAlgorithm"] = "Nom d'algorithme CNG de l'algorithme de hachage utilisé pour signer les certificats et les CRL (par ex. SHA256, SHA384, SHA512). Défini au moment de l'installation/du renouvellement de la CA.",
            ["CNGPublicKeyAlgorithm"] = "Nom d'algorithme CNG de la clé publique de la CA (par ex. RSA, ECDSA_P256, ECDSA_P384). Défini au moment de l'installation/du renouvellement ; ne pas modifier directement.",
            ["MachineKeyset"] = "1 = clé privée de la CA stockée dans le magasin de clés de la machine (par défaut et requis pour le service CA). 0 = magasin de clés de l'utilisateur. Doit toujours être 1 pour une CA.",
            ["KeySize"] = "Taille en bits de la paire de clés de signature actuelle de la CA. À titre informatif ; déterminée lors de l'installation ou du renouvellement. Ne pas modifier.",
            ["EncryptionAlgorithm"] = "Algorithme utilisé pour le chiffrement symétrique dans l'enveloppe PKCS#7 (par ex. pour l'archivage de clé). La valeur par défaut pour les CSP hérités est 3DES ; CNG utilise AES-256 par défaut.",
            ["SymmetricKeySize"] = "Taille de clé en bits de l'algorithme de chiffrement symétrique utilisé dans l'enveloppe PKCS#7. Pour AES : 128, 192 ou 256.",
            ["CertEnrollCompatible"] = "Lorsqu'elle est définie à 1, active un comportement d'enrôlement rétrocompatible pour les clients plus anciens qui utilisent l'interface COM ICertRequest. " +
                                        "Normalement laissé à 1 pour les Enterprise CA.",
            ["EnableEnrolleeRequestExtensions"] = "Lorsqu'elle est définie à 1, la CA transmet les extensions soumises dans la requête de certificat au module de stratégie pour évaluation. Requis pour certains modèles de carte à puce et EFS.",
        };
    }
}
