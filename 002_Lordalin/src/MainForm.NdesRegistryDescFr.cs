using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
namespace Lordalin;
public partial class MainForm : Form {
    // ── NDES / IIS registry field descriptions (fr) ────────────────────────────

    private static Dictionary<string, string> NdesRegistryDescFr() => new(StringComparer.OrdinalIgnoreCase) {
        ["CAConfig"] =
            "Chaîne de configuration identifiant l'autorité de certification (CA) au nom de laquelle NDES " +
            "enrôle les certificats.\n\nFormat : \"ServerFQDN\\CAName\" — correspond à la sortie de " +
            " certutil -ping.\n\nSi cette valeur est incorrecte ou vide, NDES ne peut pas émettre " +
            "de certificats. Cette valeur est écrite par l'assistant de configuration NDES et ne " +
            "doit pas être modifiée manuellement.",

        ["SignatureTemplate"] =
            "Nom du modèle de certificat que NDES utilise lorsqu'un client SCEP demande un " +
            "certificat de signature (authentification client).\n\n" +
            "NDES substitue silencieusement ce modèle à celui demandé par le client SCEP ; le " +
            "modèle doit donc exister sur la CA et le compte de service NDES doit disposer de " +
            "l'autorisation Enroll sur celui-ci.\n\n" +
            "Par défaut : IPSECIntermediateOffline\n\n" +
            "Pour les déploiements Intune/JAMF, remplacez-le par le modèle d'authentification " +
            "d'appareil approprié (par ex. un modèle User ou Computer personnalisé). Les trois " +
            "valeurs de modèle (Signature/Encryption/GeneralPurpose) doivent pointer vers des " +
            "modèles valides et publiés — NDES renvoie une erreur si l'un d'eux est manquant.",

        ["EncryptionTemplate"] =
            "Nom du modèle de certificat que NDES utilise lorsqu'un client SCEP demande un " +
            "certificat de chiffrement (échange de clés).\n\n" +
            "Comme SignatureTemplate, la CA doit publier ce modèle et le compte de service RA NDES " +
            "doit disposer de l'autorisation Enroll.\n\n" +
            "Par défaut : IPSECIntermediateOffline\n\n" +
            "Si vos clients SCEP ne demandent qu'un seul type de certificat, vous pouvez faire pointer " +
            "les trois valeurs de modèle vers le même modèle.",

        ["GeneralPurposeTemplate"] =
            "Modèle utilisé lorsque la requête SCEP ne distingue pas la signature du chiffrement — " +
            "c'est-à-dire lorsque l'appareil demande un seul certificat à usage général.\n\n" +
            "Les clients SCEP modernes (Intune, JAMF, Cisco ISE) utilisent généralement ce chemin " +
            "exclusivement.\n\n" +
            "Par défaut : IPSECIntermediateOffline\n\n" +
            "Il s'agit de la valeur de modèle la plus couramment personnalisée. Faites-la pointer " +
            "vers un modèle d'authentification d'appareil ou d'ordinateur qui émet des certificats avec " +
            "l'EKU requis (par ex. Client Authentication) et l'utilisation de clé requise.",

        ["UseSinglePassword"] =
            "Contrôle le comportement du mot de passe de défi (challenge password).\n\n" +
            "0 (par défaut) — NDES génère un mot de passe unique à usage unique par requête " +
            "d'enrôlement via la page d'administration (https://ndes/certsrv/mscep_admin). Le " +
            "mot de passe est à usage unique et expire après PasswordValidity minutes.\n\n" +
            "1 — Un seul mot de passe statique est utilisé pour toutes les requêtes. Cela " +
            "supprime la garantie d'usage unique et est nettement moins sécurisé — à n'utiliser " +
            "que dans des environnements de laboratoire isolés.\n\n" +
            "Remarque : lors de l'intégration à Intune ou à d'autres systèmes MDM, le MDM " +
            "récupère le mot de passe de défi au nom de l'appareil ; l'appareil n'affiche jamais " +
            "le mot de passe à l'utilisateur.",

        ["PasswordMax"] =
            "Nombre maximal de mots de passe de défi en attente (non utilisés) que NDES conserve " +
            "simultanément en mémoire.\n\n" +
            "Lorsque le pool est plein, le mot de passe le plus ancien est supprimé pour laisser " +
            "place à un nouveau. Augmentez cette valeur dans les scénarios d'enrôlement à fort " +
            "volume ou par lots, où de nombreux appareils récupèrent des mots de passe de défi " +
            "avant de les utiliser.\n\n" +
            "Par défaut : 5\n\n" +
            "Recommandé en production : 10 à 25, selon le volume d'enrôlement. Les valeurs " +
            "supérieures à 100 n'apportent aucun avantage supplémentaire et consomment de la " +
            "mémoire inutilement.",

        ["PasswordValidity"] =
            "Nombre de minutes pendant lesquelles un mot de passe de défi reste valide après sa " +
            "génération.\n\n" +
            "Le client SCEP doit terminer l'échange d'enrôlement complet dans ce délai. " +
            "Augmentez la valeur si les appareils subissent une latence réseau, un décalage " +
            "d'horloge (> 5 min de dérive) ou une diffusion lente des stratégies MDM.\n\n" +
            "Par défaut : 60 (minutes)\n\n" +
            "Maximum recommandé : 1440 (24 heures). Des valeurs très longues réduisent la sécurité " +
            "en laissant plus de temps à un attaquant pour exploiter un mot de passe capturé.",

        ["PasswordEntropy"] =
            "Nombre de bits aléatoires utilisés lorsque NDES génère un mot de passe de défi.\n\n" +
            "Des valeurs plus élevées produisent des mots de passe plus longs et plus difficiles à " +
            "attaquer par force brute. Le mot de passe est encodé en Base-32, de sorte que " +
            "128 bits produisent un mot de passe d'environ 26 caractères.\n\n" +
            "Par défaut : 128 bits\n\n" +
            "Les environnements FIPS 140-2/3 exigent au moins 112 bits. Ne descendez pas sous " +
            "64 bits dans un environnement de production.",

        ["MaxPasswordLength"] =
            "Longueur maximale (en caractères) de la chaîne de mot de passe de défi générée " +
            "affichée sur la page mscep_admin.\n\n" +
            "Cette valeur limite la longueur de sortie indépendamment de PasswordEntropy. Si " +
            "PasswordEntropy produirait une chaîne plus longue que MaxPasswordLength, la chaîne " +
            "est tronquée.\n\nValeur par défaut typique : 32 caractères.",

        ["DisableAutoRaRenewal"] =
            "Contrôle le renouvellement automatique des certificats de signature et de " +
            "chiffrement de l'autorité d'enregistrement (RA).\n\n" +
            "0 (par défaut) — NDES tente automatiquement de renouveler les certificats RA lorsqu'ils " +
            "approchent de leur expiration. NDES vérifie la validité du certificat RA à chaque " +
            "traitement d'une requête SCEP.\n\n" +
            "1 — Le renouvellement automatique est désactivé. Les certificats RA doivent être renouvelés " +
            "manuellement en réexécutant l'assistant de configuration NDES (ou via la page " +
            " mscep_admin  sur les versions plus anciennes de Windows).\n\n" +
            "Important : les certificats RA expirés font que NDES renvoie l'erreur 0x80094004 aux " +
            "clients SCEP. Surveillez l'expiration des certificats RA de manière proactive — il " +
            "n'existe aucune alerte intégrée.",

        ["RACertCount"] =
            "Nombre de certificats RA (autorité d'enregistrement) actuellement stockés dans le " +
            "magasin de certificats machine de NDES.\n\n" +
            "NDES requiert exactement deux certificats RA : un pour signer les réponses SCEP et un " +
            "pour les chiffrer (ou un seul certificat combiné).\n\n" +
            "Si cette valeur est 0 ou absente, NDES n'a pas été configuré ou les certificats RA " +
            "ont été supprimés. Réexécutez l'assistant de configuration NDES pour obtenir de " +
            "nouveaux certificats RA.",

        ["DisallowExtensions"] =
            "Lorsqu'elle est définie à 1, NDES rejette toute requête de certificat SCEP qui inclut " +
            "des extensions X.509 v3 dans le CSR.\n\n" +
            "Certains clients SCEP anciens ou malveillants intègrent des extensions (telles que Subject " +
            "Alternative Name ou Key Usage) dans le corps du CSR pour remplacer les paramètres du modèle " +
            "sur la CA. Activer cet indicateur bloque de telles requêtes.\n\n" +
            "Par défaut : 0 (extensions autorisées)\n\n" +
            "Recommandation : définissez à 1 sur les serveurs NDES exposés à Internet. Les clients SCEP " +
            "modernes (connecteur Intune, Cisco ISE) n'envoient pas d'extensions — ils s'appuient entièrement " +
            "sur le modèle — il est donc sûr d'activer cet indicateur.",

        ["EnableChallenge"] =
            "Active ou désactive l'exigence d'authentification par mot de passe de défi pour toutes les " +
            "requêtes SCEP.\n\n" +

            "1 (par défaut / recommandé) — les clients SCEP doivent fournir un mot de passe de défi valide " +
            "avant que NDES ne transmette la requête à la CA. Il s'agit de la principale barrière " +
            "d'authentification pour le SCEP non authentifié.\n\n" +

            "0 — Aucun défi requis. Tout hôte capable d'atteindre l'URL NDES peut demander un " +
            "certificat sans aucune information d'identification. À désactiver uniquement dans des " +
            "environnements isolés, à air gap, ou lors de l'utilisation de l'authentification par " +
            "certificat client comme substitut.\n\n" +

            "Lors de l'utilisation de Microsoft Intune, le connecteur de certificat Intune " +
            "récupère et gère les mots de passe de défi au nom des appareils, de sorte que l'authentification " +
            "par défi est maintenue même dans les scénarios automatisés.",

        ["SignerHashAlgorithm"] =
            "Algorithme de hachage que NDES utilise lors de la signature des messages de réponse SCEP " +
            "(CMS/PKCS#7) avec le certificat de signature RA.\n\n" +
            "Valeurs courantes : \"SHA256\" (par défaut sur WS 2016+), \"SHA384\", \"SHA512\", \"SHA1\" (hérité, déprécié).\n\n" +
            "SHA256 ou plus robuste est requis par les environnements FIPS 140-2/3. \"SHA1\" est désactivé par " +
            "la stratégie de dépréciation de SHA-1 de Windows sur Windows Server 2019+ avec la mise à jour de novembre 2022 " +
            "ou ultérieure.\n\nSi les clients SCEP signalent des erreurs de vérification de signature après une mise à niveau de l'OS, vérifiez que cette valeur est définie à SHA256.",

        ["AllowMachineEnrollment"] =
            "Lorsqu'elle est définie à 1, permet aux comptes d'ordinateur (machine) — et pas seulement aux " +
            "comptes d'utilisateur — de demander des mots de passe de défi depuis la page mscep_admin.\n\n" +
            "Requis lorsque les appareils s'authentifient auprès de la page mscep_admin à l'aide de certificats " +
            "machine ou de tickets Kerberos d'ordinateur.\n\nPar défaut : 0 (seuls les comptes d'utilisateur " +
            "peuvent récupérer des mots de passe de défi via mscep_admin).",

        ["RequireChallenge"] =
            "Ancien alias d'EnableChallenge présent sur les installations NDES de Windows Server 2008 R2 " +
            "et Windows Server 2012.\n\nSur les versions plus récentes de Windows Server, cette valeur est " +
            "remplacée par EnableChallenge. Si les deux sont présentes, EnableChallenge a la priorité.\n\n" +
            "1 = défi requis, 0 = aucun défi.",

        ["ImagePath"] =
            "Chemin complet du système de fichiers vers le binaire du service de publication World Wide Web " +
            "d'IIS (W3SVC).\n\n" +
            "NDES s'exécute comme une extension ISAPI (mscep.dll) chargée par les processus de travail IIS. " +
            "Si ce chemin est manquant ou incorrect, le service W3SVC ne démarrera pas et NDES sera " +
            "complètement indisponible.\n\nValeur attendue : %SystemRoot%\\System32\\inetsrv\\inetinfo.exe  " +
            "(ou svchost.exe -k iissvcs sur les versions IIS plus récentes).",

        ["Start"] =
            "Type de démarrage du service Windows pour ce service.\n\n" +
            "2 = Automatique (démarre au démarrage du système — requis pour NDES)\n" +
            "3 = Manuel (doit être démarré explicitement)\n" +
            "4 = Désactivé (ne démarrera pas)\n\n" +
            "IIS (W3SVC) doit être Automatique (2) pour que NDES serve les requêtes SCEP après un " +
            "redémarrage. Si cette valeur est définie sur Manuel ou Désactivé, les appareils ne pourront pas " +
            "s'enrôler après un redémarrage du serveur.",

        ["Description"] =
            "Description lisible du service Windows, stockée dans la clé de registre du service.\n\n" +
            "Pour W3SVC (IIS), la valeur est généralement \"Provides Web connectivity and " +
            "administration through the Internet Information Services Manager\". Pour le service " +
            "NDES (certsvc), elle décrit le rôle ADCS.\n\nCette valeur est purement informative.",

        ["DisplayName"] =
            "Nom d'affichage du service Windows tel qu'il apparaît dans le composant logiciel " +
            "enfichable Services et dans le Gestionnaire des tâches.\n\n" +
            "Pour IIS, il s'agit de \"World Wide Web Publishing Service\". Pour ADCS, il s'agit de \"Active Directory Certificate Services\".\n\n" +
            "Cette valeur est purement informative et n'affecte pas le comportement du service.",

        ["ObjectName"] =
            "Le compte Windows sous lequel ce service s'exécute (le compte « Ouvrir une session en tant que » du service).\n\n" +
            "Pour IIS (W3SVC), la valeur est généralement \"LocalSystem\".\n\n" +
            "Le service NDES lui-même s'exécute en tant que service réseau ou compte de service dédié. L'identité du pool d'applications de l'application " +
            "web MSCEP doit avoir l'autorisation de lire les certificats RA dans le magasin machine et de contacter la CA.",

        ["Type"] =
            "Indicateur numérique de type de service.\n\n" +
            "0x10 (16) = Win32OwnProcess — le service s'exécute dans son propre processus.\n" +
            "0x20 (32) = Win32ShareProcess — le service partage un processus avec d'autres services " +
            "(courant pour les services hébergés par svchost).\n" +
            "0x110 / 0x120 = Variantes interactives des précédentes (rares, non utilisées par IIS/NDES).\n\n" +
            "IIS W3SVC est généralement 0x20 (Win32ShareProcess, hébergé dans svchost).",

        ["MajorVersion"] =
            "Version majeure installée d'Internet Information Services (IIS).\n\n" +
            "IIS 10.0 (MajorVersion=10) est livré avec Windows Server 2016, 2019 et 2022.\n" +
            "IIS 8.5 (MajorVersion=8) était livré avec Windows Server 2012 R2.\n" +
            "IIS 7.5 (MajorVersion=7) était livré avec Windows Server 2008 R2.\n\n" +
            "NDES n'est pas pris en charge sur les versions d'IIS antérieures à 7.5. La prise en charge SCEP d'Intune " +
            "requiert IIS 8.5 ou ultérieur.",

        ["MinorVersion"] =
            "Version mineure installée d'IIS (associée à MajorVersion).\n\n" +
            "Pour IIS 10.0 sur Windows Server 2016/2019/2022 : MinorVersion = 0.\n" +
            "Pour IIS 8.5 sur Windows Server 2012 R2 : MinorVersion = 5.\n\n" +
            "Cette valeur est purement informative.",

        ["InstallPath"] =
            "Répertoire d'installation racine d'Internet Information Services.\n\n" +
            "Valeur typique : %SystemRoot%\\System32\\inetsrv\n\n" +
            "Les fichiers de l'application NDES y sont enregistrés :\n" +
            "  mscep.dll        — Gestionnaire de requêtes SCEP (extension ISAPI principale)\n" +
            "  mscep_admin.dll  — Page d'administration pour générer et consulter les mots de passe de défi\n\n" +
            "Si ces DLL sont manquantes ou non enregistrées comme gestionnaires ISAPI dans IIS, NDES " +
            "renverra une erreur HTTP 404 ou 500.",

        ["PathWWWRoot"] =
            "Chemin du système de fichiers vers le répertoire racine web par défaut d'IIS.\n\n" +
            "Valeur typique : %SystemDrive%\\inetpub\\wwwroot\n\n" +
            "Les répertoires virtuels NDES (certsrv/mscep et certsrv/mscep_admin) sont enregistrés sous le " +
            "site web par défaut dans IIS — leurs chemins physiques sont distincts de la racine web.",

        ["MaxWebConfigFileSizeInKB"] =
            "Taille maximale autorisée (en kilo-octets) pour les fichiers web.config et applicationHost.config d'IIS.\n\n" +
            "Par défaut : 250 Ko.\n\nSi un fichier web.config dépasse cette limite, IIS renvoie une erreur HTTP 500 " +
            "avec le code d'erreur 0x8007007a. Les fichiers web.config de NDES sont généralement petits ; cette " +
            "valeur importe davantage pour les grandes applications web.",
    };
}
