/*
 * Maps a help topic name to a French help page held as a constant string literal. The single
 * public static method takes an English topic key and returns the matching verbatim text, which
 * uses heading markers, bullets and tables as plain text. It has no state, no I/O and no shared
 * data, so any thread can call it in any order. A topic with no matching key still returns a short
 * page, so callers always get a non-null string.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Lordalin.Helpers;

public static partial class Lang
{
    /// <summary>
    /// Returns the French help text for the given topic key, or a generated fallback page when the
    /// key is not listed. Keys match only by exact, case-sensitive ordinal string equality,
    /// including punctuation. For example, "Licensing" returns the licence page, but "licensing"
    /// falls through to the fallback and yields "# licensing" followed by a blank line and the "no
    /// content available" sentence. Keys such as "Controls — CA" contain an em dash, so a caller
    /// that passes an ASCII hyphen ("Controls - CA") also gets the fallback. Every arm returns a
    /// compile-time literal, so repeated calls hand back the same interned string.
    /// </summary>
    public static string GetHelpContentFr(string topic)
    {
        // Each arm is a verbatim @"" literal, so line breaks in the source become line breaks in
        // the returned text, and the exact characters depend on the file's line endings. A doubled
        // quote ("") in these literals produces one quote character in the output. Backslashes
        // stay literal, so registry and UNC paths need no escaping. The final discard arm also
        // matches a null topic, because no constant pattern matches null. In that case,
        // concatenating null gives an empty string, and the result is "# " followed directly by
        // the newlines and the message. Adding a new topic means adding an arm before the discard,
        // with the key spelled exactly as callers pass it.
        return topic switch
        {
        "Getting Started" => @"# Premiers pas
Lordalin est une console de gestion PKI native Windows pour les Services de certificats Active Directory (ADCS) de Microsoft. Elle offre une interface unifiée pour les opérations sur les certificats, la surveillance de l'état des AC, l'évaluation de l'infrastructure, la gestion des modèles et la journalisation des audits.

## Onglets principaux
• Opérations — Recherche de certificats, demandes en attente et refusées, gestion des modèles, groupes PKI et statistiques des AC
• Raccourcis — Accès rapide à la recherche de certificats et aux tâches courantes
• Évaluation — Enquête de disponibilité opérationnelle et instantanés détaillés des contrôleurs de domaine, des points de terminaison IIS CEPS/CEWS et des serveurs NDES
• Journaux — Journal d'audit interrogeable de toutes les actions effectuées par cette application
• Paramètres — Préférences utilisateur, configuration de l'application, listes des serveurs et groupes PKI

## Configuration initiale
1. Exécuter l'application en tant qu'administrateur au moins une fois pour définir les autorisations de registre pour les utilisateurs non-administrateurs
2. Ouvrir Paramètres → Paramètres d'application (code PIN requis) → Serveurs PKI
3. Cliquer sur Analyser l'AD pour découvrir automatiquement les serveurs AC, ou utiliser Ajouter depuis une OU… pour remplir les serveurs à partir d'une sous-arborescence d'UO spécifique
4. Utiliser le bouton Détecter les rôles pour sonder automatiquement chaque serveur et attribuer le rôle correct (AC, AC racine, AC émettrice, OCSP, CDP, CEWS, CEPS, NDES, GESTION, BD)
5. Ajouter manuellement tout serveur supplémentaire (CEPS, CEWS, NDES, OCSP, BD) à l'aide du champ de nom de serveur et du sélecteur de rôle, ou ajuster les rôles directement dans le tableau en cliquant sur la cellule Rôle
6. Ouvrir Paramètres → Paramètres d'application → Groupes PKI et ajouter tous les groupes AD ayant une autorité déléguée sur les opérations PKI — cocher la case en regard de chaque groupe pour le marquer pour le filtrage de l'évaluation des risques
7. Configurer SMTP si des notifications par courriel pour les demandes refusées sont nécessaires

## Licences
Lordalin requiert une licence pour toutes les installations. Deux niveaux sont disponibles :
• Personnel / Laboratoire — Pour un usage non commercial. Contactez admin@vendor.example pour demander une licence Personnelle / Laboratoire.
• Entreprise — Requise pour tout environnement de production ou commercial. Achetez sur https://vendor.example ou contactez admin@vendor.example.
Toutes les installations fonctionnent en mode d'essai de 30 jours à compter du premier lancement. Pendant l'essai, toutes les fonctionnalités sont disponibles sauf la documentation et les rapports. Une bannière ambrée indique le mode d'essai et affiche les jours restants. Des exemples de rapports sont disponibles sur https://vendor.example. Après 30 jours, toutes les opérations sont verrouillées jusqu'à la saisie d'un code d'activation.
ℹ Voir Aide → Licences et Aide → CLUF pour les conditions complètes.

## Exigences
• Windows 10/11 ou Windows Server 2016 ou version ultérieure
• Outils RSAT Active Directory installés
• Accès réseau aux serveurs AC (RPC/DCOM — TCP 135 + ports élevés dynamiques)
• Accès en lecture à Active Directory (LDAP TCP 389)
• Pour les opérations AC privilégiées (approuver/refuser/publier) : rôle Gestionnaire de certificats sur l'AC et autorisation d'écriture sur l'objet des services d'inscription AD",

"Certificate Finder" => @"# Recherche de certificats
Recherche les certificats émis sur une ou plusieurs AC à l'aide de certutil. Les résultats incluent les détails du certificat, les entrées SAN et les informations sur les modèles. Plusieurs AC sont interrogées en parallèle.

## Ajout de filtres
Cliquer sur + Ajouter un filtre pour ajouter un critère de recherche. Plusieurs filtres sont combinés par AND. Au moins un filtre est requis pour démarrer une recherche.

## Types de filtres
• Nom commun (CN) — CN du sujet. Prend en charge les caractères génériques (* et ?)
• Nom DNS — Entrée DNS SAN. Caractères génériques pris en charge. Déclenche une analyse SAN complète par certificat
• Adresse IP — Adresse IP SAN. Déclenche une analyse SAN complète par certificat
• Courriel — Adresse courriel du sujet
• Nom du modèle — Correspond au nom d'affichage, au nom court ou à l'OID. Caractères génériques pris en charge
• Numéro de série — Numéro de série exact du certificat
• Demandeur — Compte AD qui a demandé le certificat (ex. : DOMAINE\utilisateur)
• Expiration avant / après — Filtrer par plage de dates d'expiration du certificat

## Filtre de statut
Restreint les résultats à une disposition spécifique :
• Émis — Certificats émis valides (par défaut)
• Révoqué — Certificats révoqués
• Tous — Émis + révoqués combinés

## Règles de caractères génériques
• * correspond à n'importe quelle séquence de caractères, ? correspond exactement à un caractère
• Les recherches de modèles résolvent automatiquement le nom d'affichage, le nom court et l'OID
• Les recherches par caractères génériques et par nom DNS / adresse IP appliquent toujours un filtrage côté client

## Progression de l'analyse SAN
Les filtres Nom DNS et Adresse IP nécessitent un deuxième passage certutil par certificat pour lire les données SAN (non disponibles dans la sortie en bloc). La progression est affichée en gras dans la barre d'état : Vérification SAN : N / Total. Les grands ensembles de résultats peuvent prendre plusieurs minutes.

## Recherche multi-AC
Toutes les AC configurées sont interrogées en parallèle (jusqu'à 8 AC simultanément, 32 recherches SAN par AC). Les résultats de toutes les AC sont fusionnés en une seule liste.

## Exporter en CSV
Après la fin d'une recherche, cliquer sur Exporter CSV pour enregistrer tous les résultats. Les champs contenant des virgules ou des guillemets sont correctement mis entre guillemets conformément à la RFC 4180.
ℹ Le CSV inclut toutes les colonnes visibles, y compris SAN, modèle, demandeur et nom de l'AC.",

"Pending Requests" => @"# Demandes en attente
L'affichage Demandes en attente montre les demandes de certificats en attente d'approbation (disposition = En soumission) sur toutes les AC configurées. Toutes les opérations s'exécutent en tant qu'utilisateur Windows actuel.

## Chargement des demandes
Cliquer sur Actualiser pour charger les demandes en attente actuelles. Chaque ligne affiche l'ID de la demande, le demandeur, le CN du sujet, le modèle, la date de soumission et le nom de l'AC.

## Panneau de détail de la demande
Cliquer sur une ligne pour développer le panneau de détail affichant :
• Nom distingué complet du sujet
• Noms alternatifs du sujet (SAN) provenant de la CSR intégrée
• Nom et OID du modèle
• Extensions CSR décodées par certutil
• Adresse courriel du demandeur auto-remplie (depuis la CSR, la recherche AD ou le courriel de l'équipe PKI par défaut)

## Émission (approbation) d'une demande
Sélectionner une ligne et cliquer sur Émettre. L'application appelle certutil -config <AC> -resubmit <ID_demande> en tant qu'utilisateur actuel. La demande disparaît de la liste en cas de succès. L'action est enregistrée dans le journal d'audit.
⚠ Requiert le rôle Gestionnaire de certificats (Émettre et gérer les certificats) sur l'AC.

## Refus d'une demande
Sélectionner une ligne et cliquer sur Refuser. Modifier éventuellement l'adresse courriel et le corps du message de refus. Si SMTP est configuré et que le mode n'est pas Aucun, un courriel de notification est envoyé. L'action est enregistrée dans le journal d'audit.
ℹ Le champ courriel est prérempli à partir de : (1) courriel dans le sujet de la CSR, (2) attribut mail AD du demandeur, (3) courriel de l'équipe PKI configuré.

## Demandes échouées / refusées
L'onglet Échecs et refus affiche les demandes avec une disposition Échoué ou Refusé. Utiliser Supprimer la sélection pour supprimer les anciennes demandes échouées de la base de données de l'AC (certutil -deleterow). La suppression est enregistrée dans le journal d'audit.
⚠ La suppression est permanente et ne peut pas être annulée.

## Mode lecture seule
En mode d'essai ou expiré, les boutons Émettre, Refuser et Supprimer sont désactivés. Saisir un code d'activation sous Paramètres → Application pour restaurer toutes les fonctionnalités.

## Autorisations
Tous les appels certutil (charger, émettre, refuser, supprimer) s'exécutent en tant qu'utilisateur Windows interactif actuel. L'utilisateur doit détenir les droits Gestionnaire de certificats (Émettre et gérer les certificats) sur chaque AC.",

"Health Monitor" => @"# Surveillance de l'état
La surveillance de l'état exécute des vérifications automatisées sur toute l'infrastructure PKI configurée et présente un tableau de bord avec code couleur.

## Vérifications effectuées

## Service AC
• Service CertSvc en cours d'exécution et répondant
• Validité du certificat AC et jours avant expiration

## CRL (Liste de révocation des certificats)
• CRL de base publiée et dans la période de validité
• État de la CRL delta et délai de publication
• Délai avant la prochaine mise à jour planifiée de la CRL
• Conformité au chevauchement / à la période de grâce de la CRL

## OCSP (Protocole d'état des certificats en ligne)
• Disponibilité HTTP et temps de réponse du répondeur OCSP
• Validité et expiration du certificat de signature OCSP

## AIA (Accès aux informations de l'autorité)
• Accessibilité des URL AIA HTTP/HTTPS
• Téléchargement du certificat AC depuis le chemin AIA et vérification de l'identité

## CDP (Points de distribution des CRL)
• Accessibilité et contenu de l'URL CDP HTTP
• Accessibilité CDP LDAP (nécessite une connectivité au domaine)

## Vérification de la signature de la chaîne de confiance
Après l'assemblage de la chaîne complète, la vérification de l'état effectue une deuxième vérification cryptographique :
• Chaque CRL téléchargée depuis une URL CDP est vérifiée par rapport à la clé publique de l'émetteur attendu (certutil -verify). Une CRL signée par une AC portant le même nom mais une clé différente sera signalée comme un indicateur potentiel d'infiltration.
• Chaque certificat téléchargé depuis une URL AIA est comparé à l'empreinte de l'émetteur attendu. Un certificat avec le même nom de sujet mais une clé publique différente est signalé comme une publication obsolète ou potentiellement frauduleuse.
• La vérification utilise la chaîne de certificats en direct découverte lors de l'actualisation — aucune configuration préalable du magasin de confiance n'est nécessaire.
⚠ Si une CRL ou un certificat AIA échoue à la vérification de la chaîne de confiance, traiter le résultat comme un indicateur potentiel d'infiltration. Examiner le serveur CDP/AIA et la chaîne de certificats avant d'accepter l'erreur comme bénigne.

## Publication des CRL
Cliquer sur Publier les CRL pour forcer une publication immédiate des CRL sur toutes les AC configurées. Cette opération appelle certutil -crl sur chaque AC. L'action est enregistrée dans le journal d'audit.
⚠ Requiert les droits Gestionnaire d'AC sur chaque AC. Cette opération est désactivée en mode lecture seule (essai ou expiré).

## Couleurs d'état
• Vert — Sain / dans les seuils normaux
• Jaune — Avertissement — approche de l'expiration ou de la fenêtre de publication
• Rouge — Critique — expiré, inaccessible ou défaillance du service
• Gris — Non configuré ou vérification non applicable

## Actualiser
Cliquer sur Actualiser pour relancer toutes les vérifications. Les vérifications s'exécutent en parallèle et se terminent généralement en 10 à 30 secondes selon la topologie réseau et le nombre de serveurs.
ℹ Les données d'état ne sont pas mises en cache — chaque actualisation contacte l'infrastructure en direct.",

"Assessment" => @"# Évaluation
Fournit des instantanés en lecture seule détaillés des composants de l'infrastructure PKI et une enquête de disponibilité opérationnelle. Sélectionner un type de serveur dans le panneau de gauche, puis un serveur spécifique dans le deuxième panneau, pour afficher sa configuration.

## Enquête de disponibilité opérationnelle
Une liste de contrôle de questions oui/non/inconnu couvrant les pratiques opérationnelles PKI. Les réponses sont persistées par utilisateur et résumées dans les rapports d'évaluation. L'acceptation d'un risque sur une question de l'enquête est enregistrée dans le journal d'audit.

## Exécutions d'évaluation protégées
Les exécutions d'évaluation (affichées dans Paramètres → Paramètres d'application → Évaluations) sont normalement conservées sous forme de fenêtre glissante des 50 exécutions les plus récentes — les exécutions plus anciennes sont automatiquement purgées lorsqu'une nouvelle évaluation est enregistrée. Toute exécution au-delà de cette fenêtre est perdue à moins d'avoir été explicitement protégée.

### Comment fonctionne la protection
• Sélectionner une exécution dans la liste de l'historique des évaluations et cliquer sur le bouton 🔐 Protéger pour la conserver indéfiniment, quel que soit le nombre d'exécutions plus récentes enregistrées par la suite.
• Les exécutions protégées sont exclues de la purge automatique des 50 exécutions et de tout nettoyage de rétention des données. Elles sont conservées jusqu'à ce que l'utilisateur les retire explicitement ou les supprime.
• Les exécutions protégées apparaissent avec un indicateur 🛡 dans la colonne la plus à gauche (prioritaire sur les indicateurs 🟢 dernière / 🟠 référence delta / ⚪ plus anciennes) et sont affichées en texte bleu gras.
• Cliquer à nouveau sur Protéger (le texte du bouton devient 🔐 Retirer la protection) pour libérer l'emplacement sans supprimer l'exécution.
• Supprimer une exécution protégée via le bouton 🗑 Supprimer libère automatiquement son emplacement de protection.

### Limites
• Un maximum de 3 évaluations peuvent être protégées à tout moment. Tenter d'en protéger une quatrième affiche un message « Limite de protection atteinte » — retirer la protection d'une exécution actuellement protégée au préalable.
• Le plafond de 3 emplacements est une protection délibérée contre la croissance illimitée des données d'évaluation conservées de façon permanente.

### Quand l'utiliser
• Épingler les résultats d'une remédiation terminée afin de toujours disposer d'une référence avant/après pour la comparaison delta.
• Conserver une exécution correspondant à un point d'audit externe (fin de trimestre, fenêtre de conformité, référence de test d'intrusion) afin qu'elle survive à la rétention normale.
• Conserver une référence « de base » représentant l'état de configuration cible pour toujours pouvoir comparer les résultats actuels à celle-ci.

ℹ La protection s'applique uniquement à la purge automatique. Les exécutions protégées peuvent toujours être supprimées manuellement via le bouton 🗑 Supprimer, et la liste des ID protégés est automatiquement nettoyée lorsqu'une exécution protégée est supprimée.

## Analyse des risques — Groupes PKI
Le moteur de risque d'évaluation vérifie les principaux AC et Gestionnaires de certificats par rapport aux groupes PKI configurés. Les groupes marqués d'une coche dans Paramètres → Paramètres d'application → Groupes PKI sont traités comme autorisés — leurs membres ne génèrent pas de résultats de risque. Les principaux non marqués présents dans les ACL AC sont signalés comme un accès inattendu.
ℹ Marquer tous les groupes avec une autorité PKI déléguée légitime dans la page de paramètres Groupes PKI.

## Contrôleurs de domaine
Répertorie tous les contrôleurs de domaine trouvés dans Active Directory et vérifie chacun pour :
• Statut DC actif — détecté via la clé de registre NTDS\Parameters (évite les faux positifs des DC rétrogradés avec des clés NTDS obsolètes)
• Services liés à ADCS et application des stratégies de groupe PKI
• Indicateurs d'état de réplication

## IIS — CEPS (Service web de stratégie d'inscription de certificats)
Pour les serveurs avec le rôle CEPS :
• Pools d'applications — identité, mode pipeline, version .NET, état
• Applications et répertoires virtuels avec chemins physiques
• Liaison SSL et configuration HTTPS
• Méthodes d'authentification (Windows, Anonyme, Certificat client)
• Paires clé/valeur web.config
• SslAccessFlags de l'élément <access> applicationHost.config
ℹ Cliquer avec le bouton droit sur n'importe quel nœud feuille pour copier sa valeur. Ctrl+C fonctionne également sur le nœud sélectionné.

## IIS — CEWS (Service web d'inscription de certificats)
Même vue détaillée que CEPS. Les points de terminaison CEWS affichent généralement une configuration d'authentification et d'autorisation supplémentaire.

## NDES (Service d'inscription de périphériques réseau)
Pour les serveurs avec le rôle NDES, les données de registre suivantes sont affichées :

### AC et modèles de certificats
• CAConfig — l'AC contre laquelle cette instance NDES est inscrite
• SignatureTemplate, EncryptionTemplate, GeneralPurposeTemplate

### Mot de passe de défi
• EnableChallenge — affiché en vert (désactivé) ou en orange (activé)
• PasswordMax, PasswordValidity, PasswordEntropy, UseSinglePassword

### Sécurité et stratégie
• DisableAutoRaRenewal, SignerHashAlgorithm

### Service IIS
• Type de démarrage W3SVC, compte de service (ObjectName), chemin d'image
• Version IIS et chemin d'installation lus depuis le registre
⚠ Les données de registre NDES sont lues via le service Registre à distance Windows. S'assurer que RemoteRegistry est en cours d'exécution sur le serveur NDES cible et que TCP 445 n'est pas bloqué par un pare-feu.",

"Certificate Templates" => @"# Modèles de certificats
Charge tous les modèles de certificats depuis Active Directory et affiche leur configuration avec une analyse de sécurité automatisée.

## Colonnes de la liste des modèles
• Icône d'état — posture de sécurité (voir ci-dessous)
• Nom d'affichage / Nom court
• OID
• Période de validité et de renouvellement
• Taille de clé minimale
• AC publiantes — quelles AC ont ce modèle activé

Cliquer sur une ligne pour développer le panneau de détail avec la liste complète des attributs et les résultats de sécurité.

## Icônes d'état de sécurité
• ✅ Aucun problème de sécurité détecté
• ⚠ Un ou plusieurs avertissements de sécurité (révision recommandée)
• 🔴 Problème de sécurité critique — action immédiate recommandée

## Vérifications de sécurité effectuées
• Sujet fourni par l'inscrit sans approbation du gestionnaire (ESC1 — usurpation de certificat)
• EKU d'authentification client combiné avec des autorisations d'inscription dangereuses (ESC2/ESC3)
• Aucune exigence d'émission sur un modèle inscriptible à faibles privilèges
• Indicateurs SAN permettant au demandeur de spécifier des SAN
• Tailles de clé RSA faibles (< 2048 bits)
• Chevauchement de plusieurs facteurs de risque qui amplifient l'exposition

## Publication d'un modèle
Sélectionner un modèle et cliquer sur Publier. Choisir une ou plusieurs AC dans la boîte de dialogue de confirmation. L'application écrit le nom court du modèle dans l'attribut certificateTemplates de l'objet AD des services d'inscription de l'AC. L'action est enregistrée dans le journal d'audit.
⚠ Requiert un accès en écriture à CN=<NomAC>,CN=Enrollment Services,CN=Public Key Services,CN=Services,CN=Configuration,DC=...
⚠ Cette opération est désactivée en mode lecture seule (essai ou expiré).

## Annulation de la publication d'un modèle
Sélectionner un modèle et cliquer sur Annuler la publication pour le supprimer d'une ou plusieurs AC. La définition du modèle dans l'AD n'est pas supprimée — seule l'association à l'AC est retirée. L'action est enregistrée dans le journal d'audit.
⚠ Cette opération est désactivée en mode lecture seule (essai ou expiré).

## Acceptation d'un risque
Si un avertissement de sécurité est intentionnel (p. ex. un modèle de carte à puce autorisant délibérément un sujet fourni par l'inscrit), cliquer sur Accepter le risque. Un code PIN et un approbateur/une justification sont requis. L'acceptation est enregistrée dans le journal d'audit et l'avertissement est supprimé pour ce modèle sur cette machine.
ℹ Les risques acceptés sont répertoriés dans Paramètres → Paramètres d'application → Risques acceptés et peuvent être supprimés pour réactiver l'avertissement.
⚠ L'acceptation d'un risque est désactivée en mode lecture seule (essai ou expiré).",

"PKI Groups" => @"# Groupes PKI
Afficher et gérer l'appartenance aux groupes de sécurité Active Directory utilisés pour le contrôle d'accès PKI.

## Groupes configurés
Les groupes sont définis dans Paramètres → Paramètres d'application → Groupes PKI. Ajouter tout groupe AD pertinent pour votre environnement PKI :
• Gestionnaires de certificats (autorisés à approuver/refuser sur l'AC)
• Administrateurs PKI
• Opérateurs NDES
• Éditeurs de modèles
• Tout autre groupe d'accès basé sur les rôles

## Marquage des groupes pour l'évaluation des risques
La première colonne dans Paramètres → Paramètres d'application → Groupes PKI est une case à cocher. Cocher tout groupe ayant une autorité déléguée légitime sur les opérations PKI (gestion de l'AC, émission de certificats, publication des CRL, etc.).

Ces groupes marqués sont utilisés par le moteur de risque d'évaluation :
  • Les principaux qui sont membres d'un groupe marqué sont traités comme autorisés — aucun résultat de risque n'est généré
  • Les principaux trouvés dans les ACL AC qui N'appartiennent PAS à un groupe marqué sont signalés comme un accès inattendu
ℹ Cela remplace l'approche antérieure consistant à saisir manuellement un groupe d'administrateurs AC dans les paramètres de l'application. Marquer tous les groupes pertinents ici à la place.

## Recherche de groupes
Utiliser la barre de recherche en haut de la page de paramètres Groupes PKI. Le mode de recherche peut être défini sur :
• Filtrer — correspond aux groupes dont le nom contient la chaîne de recherche
• OU — restreint la recherche AD à un nom distingué d'UO spécifique

## Affichage des membres
Sélectionner un groupe dans la liste de gauche dans la vue Opérations → Groupes PKI pour charger ses membres actuels. Chaque membre affiche :
• Nom d'affichage
• sAMAccountName
• Nom distingué
• Type d'objet (Utilisateur, Groupe, Ordinateur, Compte de service)

## Ajout d'un membre
Cliquer sur Ajouter un membre et rechercher un objet AD par nom d'affichage ou sAMAccountName. Sélectionner dans les résultats et confirmer. L'attribut member sur le groupe est mis à jour via LDAP en tant qu'utilisateur Windows actuel. L'action est enregistrée dans le journal d'audit.
⚠ Requiert un accès en écriture sur l'attribut member du groupe cible.

## Suppression de membres
Sélectionner un ou plusieurs membres dans la liste et cliquer sur Supprimer la sélection. Confirmer l'invite. L'attribut member est mis à jour via LDAP. L'action est enregistrée dans le journal d'audit.",

"Foreign Forest Scanning" => @"# Analyse des forêts étrangères
Lordalin peut inclure les AC d'autres forêts Active Directory dans chaque évaluation. La fonctionnalité est facultative par analyse — enregistrez les forêts étrangères une fois sous Paramètres → Paramètres d'application → Configs → Forêts étrangères, puis cochez **Analyser les forêts étrangères** à côté du bouton Réanalyser dans l'onglet Vue d'ensemble lorsque vous voulez les inclure.

## Quand l'utiliser
• Vous gérez une relation forêt parent / enfant / cousin et souhaitez une seule console Lordalin couvrant chaque PKI concernée.
• Vous évaluez la PKI d'une organisation partenaire sous contrat et souhaitez que ses résultats remontent dans le même historique d'audit que les vôtres.
• Votre environnement comporte des forêts de ressources ou des forêts d'administration / production / DMZ distinctes avec leurs propres AC.

Si votre PKI locale est la seule que vous évaluez, laissez la case décochée — la fonctionnalité n'a aucun impact sur les analyses de la forêt locale.

## Prérequis
• Un chemin réseau entre le poste exécutant Lordalin et les contrôleurs de domaine de la forêt étrangère (TCP 389 / 636 pour LDAP, plus les ports d'administration AC standards pour l'analyse authentifiée).
• Soit :
  – une approbation de forêt (l'identité Kerberos de l'opérateur est référencée automatiquement dans la forêt étrangère), soit
  – un compte dans la forêt étrangère ayant un accès en lecture à la partition de configuration (CN=Public Key Services) et au registre / à certutil de chaque hôte AC.
• Résolution DNS vers les contrôleurs de domaine et les AC de chaque forêt étrangère depuis le poste.
• Horloges à moins de cinq minutes d'écart (exigence Kerberos).

## Enregistrer une forêt étrangère
1. Ouvrez Paramètres → Paramètres d'application → Configs → Forêts étrangères.
2. Saisissez le nom DNS racine de la forêt (par ex. partner.contoso.com) dans le champ **DNS racine de la forêt**.
3. **Nom d'utilisateur / Mot de passe** sont facultatifs. Laissez les deux vides pour utiliser l'identité de l'opérateur via l'approbation — c'est la bonne réponse dans la plupart des environnements. Remplissez-les uniquement quand :
  – l'approbation ne couvre pas les identifiants nécessaires (pas d'approbation, ou approbation limitée à des comptes spécifiques),
  – un compte de service spécifiquement autorisé en lecture cross-forêt est requis, ou
  – vous voulez que l'évaluation s'exécute sous des identifiants fixes, indépendants de l'opérateur en cours.
4. Cliquez sur **Tester la connexion**. La ligne d'état affiche le résultat du bind avec le configurationNamingContext de la forêt étrangère. En cas d'échec, le type d'exception oriente la cause : `LdapException` = authentification / DNS / pare-feu, `COMException` = échec de référence ou d'approbation, `Exception` = connectivité générique.
5. Cliquez sur **Ajouter / Mettre à jour** pour enregistrer. Les mots de passe sont chiffrés via DPAPI sous le scope Local Machine.
6. Répétez pour chaque forêt à inclure. Une seule entrée par DNS racine de forêt.

## Lancer une analyse cross-forêt
1. Dans l'onglet Vue d'ensemble, cochez **Analyser les forêts étrangères** à côté du bouton Réanalyser.
2. Cliquez sur **Lancer l'évaluation** / **Réanalyser**.
3. Lordalin découvre chaque AC enregistrée dans le conteneur CN=Enrollment Services de chaque forêt étrangère, l'inscrit dans la liste **Serveurs PKI** avec l'étiquette de forêt correspondante, puis exécute la boucle d'évaluation standard contre chaque serveur — local et étranger.
4. Lorsque des identifiants sont enregistrés pour une forêt, l'ensemble de la collecte des résultats pour les serveurs de cette forêt s'exécute sous un jeton d'usurpation NEW_CREDENTIALS (l'équivalent en cours de processus de `runas /netonly /user:DOMAIN\user`). L'accès local au registre / à la base de données / aux fichiers reste sous l'identité de l'opérateur.
5. Lorsque les identifiants sont vides, le TGT de l'opérateur est utilisé — fonctionne via toute approbation transitive bidirectionnelle.

## Supprimer une forêt étrangère
Sélectionnez la ligne dans la liste Forêts étrangères et cliquez sur **Supprimer la sélection**. L'entrée de la forêt, ses identifiants et les étiquettes de forêt par AC sont supprimés. Les lignes d'historique d'évaluation existantes qui référençaient les AC de la forêt restent dans la base de données — l'historique d'analyse n'est pas réécrit.

## Modes d'échec courants
• **Le test de connexion réussit, l'analyse échoue.** Le bind LDAP a fonctionné mais RPC / WMI / SMB vers l'hôte AC étranger non. Cause fréquente : l'approbation couvre les références Kerberos pour LDAP uniquement, pas pour RPC. Corrigez en enregistrant un nom d'utilisateur + mot de passe explicites pour cette entrée — le chemin d'analyse utilise `LogonUser(NEW_CREDENTIALS)` et fonctionne sans aucune approbation.
• **Toutes les lignes de résultats des forêts étrangères affichent des erreurs génériques.** Recherchez dans le journal verbeux (Paramètres → Journaux) `LogonUser(NEW_CREDENTIALS) failed for forest X: Win32 error N`. Le code Win32 identifie l'échec d'authentification — 1326 = mauvais identifiants, 1331 = compte désactivé, 1909 = verrouillé, 1907 = mot de passe expiré.
• **La découverte ne renvoie aucune AC.** La forêt s'authentifie mais le conteneur CN=Enrollment Services est vide ou restreint. Confirmez qu'au moins une AC d'entreprise est publiée dans la partition de configuration de cette forêt ; confirmez que les identifiants ont un accès en lecture au conteneur Public Key Services.
• **Les anciennes AC de forêts étrangères réapparaissent.** La découverte ajoute automatiquement chaque AC trouvée dans chaque forêt enregistrée. Supprimez la forêt sous Paramètres → Configs → Forêts étrangères pour arrêter la découverte, ou supprimez les AC individuelles de la liste Serveurs PKI (elles réapparaissent à la prochaine analyse opt-in tant que l'enregistrement de la forêt est présent).

ℹ Les enregistrements de forêts étrangères vivent dans HKLM\SOFTWARE\BrivaRia\Lordalin\ForeignForests (mots de passe scellés DPAPI) ; les étiquettes de forêt par serveur vivent dans la table AppKv sous `PkiServerForests` (dictionnaire JSON).",

"Audit Logs" => @"# Journaux d'audit
L'onglet Journaux fournit un historique interrogeable de toutes les actions effectuées par Lordalin sur cette machine. Chaque opération d'écriture significative — émission de certificats, publication de CRL, modifications de modèles, enregistrements de paramètres, acceptations de risques, et plus — est enregistrée automatiquement.

## Interrogation du journal
Le journal n'est pas chargé automatiquement au démarrage. Cliquer sur Interroger pour récupérer les enregistrements. Utiliser le filtre Type d'événement pour restreindre les résultats à une catégorie d'action spécifique.

## Comportement des boutons
• Interroger — Charge ou actualise le journal avec le filtre actuel appliqué
• Actualiser (affiché pendant l'affichage des données) — Relance la dernière requête pour afficher les nouvelles entrées

## Types d'événements consignés
• AppStartup — Démarrage de l'application (version enregistrée)
• CertificateIssued — Demande en attente approuvée et émise
• CertificateDenied — Demande en attente refusée (indicateur d'envoi de courriel inclus)
• RequestDeleted — Demande échouée/refusée supprimée de la base de données AC
• CRLPublished — Publication manuelle de CRL déclenchée
• TemplatePushed — Modèle de certificat publié sur une AC
• TemplateUnpublished — Modèle de certificat supprimé d'une AC
• RiskAccepted — Avertissement de sécurité du modèle accepté (approbateur et justification enregistrés)
• SurveyAnswerChanged — Réponse à l'enquête de disponibilité opérationnelle modifiée
• RegistryEdited — Valeur de registre de l'AC ou du serveur modifiée via l'éditeur d'évaluation
• DataMoved — Base de données d'audit ou dossier de journaux déplacé via Emplacements des données
• SettingsSaved — Paramètres d'application enregistrés (mode SMTP, URL de mise à jour, type de BD inclus)
• AppUpdate — Résultat de la vérification des mises à jour automatiques ou de la mise à jour appliquée
• PINVerified — Tentative de vérification du code PIN (succès ou échec)

## Stockage
Par défaut, la base de données d'audit est un fichier SQLite stocké dans :
  %ProgramData%\BrkrOps\Lordalin\database\lordalin.db

L'emplacement de stockage peut être modifié dans Paramètres → Paramètres d'application → Emplacements des données. Des moteurs de base de données externes (SQL Server, MySQL, PostgreSQL) peuvent être configurés dans Paramètres → Paramètres d'application → Base de données.

## Exportation
Cliquer avec le bouton droit sur une ligne et sélectionner Copier la ligne pour placer un enregistrement séparé par tabulations dans le presse-papiers. Pour une exportation en masse, le fichier de base de données peut être ouvert directement avec n'importe quel visionneur SQLite ou copié dans un outil de rapport.",

"Licensing" => @"# Licences
Lordalin requiert une licence pour toutes les installations. Voir Aide → CLUF pour les conditions légales complètes.

## Licence Personnelle / Laboratoire
Pour un usage non commercial (laboratoires à domicile, environnements étudiants, apprentissage personnel) :
• Contactez admin@vendor.example avec votre ID d'installation pour demander une licence Personnelle / Laboratoire
• Non autorisée pour les environnements de production ou tout environnement soutenant des opérations commerciales
• N'inclut pas de support commercial ni d'engagements de niveau de service

## Licence Entreprise
Requise pour :
• Tout environnement de production, de préproduction ou de mise en scène
• Tout environnement géré par ou pour le compte d'une entreprise, d'une organisation, d'une école ou d'une entité gouvernementale
• Tout environnement où l'infrastructure PKI prend en charge des opérations commerciales
Pour les tarifs en vigueur, visitez https://vendor.example ou contactez admin@vendor.example.
• Chaque serveur ou poste de travail exécutant Lordalin nécessite une licence séparée
• Inclut l'accès aux mises à jour publiées pendant la période de licence

## Mode d'essai
Toutes les installations fonctionnent en mode d'essai de 30 jours jusqu'à la saisie d'un code d'activation valide :
• Une bannière ambrée indique le mode d'essai avec le nombre de jours restants
• Toutes les fonctionnalités sont disponibles pendant la période d'évaluation — analyses, opérations d'écriture, acceptation des risques, tâches planifiées
• La documentation et les rapports ne sont pas disponibles pendant la période d'évaluation ; des exemples de documents sont disponibles sur https://vendor.example
• Après 30 jours, toutes les opérations sont verrouillées jusqu'à l'activation
ℹ Voir Aide → Mode d'essai pour la liste complète des limitations.

## Obtention d'un code d'activation
1. Ouvrir Paramètres → Paramètres d'application → Application
2. Noter l'ID d'installation affiché dans le champ en lecture seule
3. Pour les licences entreprise : acheter sur https://vendor.example ou contacter admin@vendor.example et fournir l'ID d'installation
4. Pour personnel/laboratoire : contacter admin@vendor.example avec votre ID d'installation et confirmer l'utilisation non commerciale
5. Après l'achat, un code d'activation vous sera envoyé par courriel

## Saisie d'un code d'activation
1. Ouvrir Paramètres → Paramètres d'application → Application
2. Coller le code d'activation dans le champ ID d'activation
3. Cliquer sur Enregistrer et appliquer
L'application valide le code immédiatement. La bannière disparaît et toutes les opérations d'écriture sont réactivées sans nécessiter de redémarrage.

## Format du code d'activation
Les codes d'activation contiennent une date de début, une durée et un HMAC cryptographique intégrés :
  AAAAMMJJ-JOURS-XXXX-XXXX-XXXX-XXXX-XXXX
Exemple :  20260412-365-A1B2-C3D4-E5F6-A7B8-C9D0
Les codes d'essai sont préfixés par T- :  T-AAAAMMJJ-JOURS-XXXX-XXXX-XXXX-XXXX-XXXX
ℹ Coller le code exactement tel que reçu — les tirets sont requis.

## ID d'installation
Un UUID généré de manière unique pour cette installation Windows au premier démarrage. Stocké localement et ne change pas à moins que le système d'exploitation ne soit réinstallé. Chaque installation a son propre ID et nécessite son propre code d'activation.",

"Trial Mode" => @"# Mode d'essai
Toutes les installations fonctionnent en mode d'essai de 30 jours à compter du premier lancement, jusqu'à la saisie d'un code d'activation valide.

## Ce qui est restreint en mode d'essai
• Les opérations d'écriture sont désactivées — émission de certificats, approbation/refus/suppression de demandes, publication de LCR, publication de modèles, acceptation de risques et toute modification de configuration écrivant dans une AC ou Active Directory
• L'exportation de données n'est pas disponible — les exports CSV, les actions de copie dans les menus contextuels et les opérations similaires sont désactivées
• La génération de rapports n'est pas disponible — le rapport d'évaluation complet ne peut pas être généré ; un rapport de démonstration est fourni pour prévisualiser les capacités de rapport
• Les analyses d'évaluation sont limitées à 5 — le bouton Actualiser de l'Évaluation → Vue d'ensemble est disponible pour 5 analyses ; ensuite il est désactivé
• Les opérations d'actualisation et de récupération sont limitées à 15 — tous les boutons d'actualisation, de récupération et de réanalyse de tous les onglets partagent un pool de 15 utilisations ; les boutons individuels sont désactivés une fois le pool épuisé
• La création et la modification de tâches planifiées sont désactivées — les boutons Créer une tâche et Modifier une tâche de l'onglet Tâches planifiées nécessitent une licence active
• Les actions de copie et de modification des menus contextuels sont désactivées — les menus contextuels sont visibles mais les éléments ne sont pas fonctionnels

## Ce qui reste disponible en mode d'essai
• Toutes les opérations de lecture et de navigation — vues des certificats, historique des demandes, état de santé, inventaire des modèles, journaux d'audit, journaux d'événements, résultats d'analyse GPO, statistiques
• L'analyse d'évaluation — conclusions de risques, vérifications ESC, revue de configuration AC et toutes les autres sorties d'évaluation (dans la limite de 5 analyses)
• L'accès aux paramètres — tous les paramètres sont lisibles et le champ Code d'activation est toujours accessible en écriture pour pouvoir activer à tout moment
• Le rapport de démonstration — un rapport de démonstration pré-généré est disponible pour prévisualiser le format de sortie du rapport

## Comment quitter le mode d'essai
1. Ouvrir Paramètres → Paramètres d'application → Application
2. Noter l'ID d'installation affiché dans le champ en lecture seule
3. Acheter une licence Entreprise sur https://vendor.example ou contacter admin@vendor.example avec votre ID d'installation
4. Coller le code d'activation dans le champ Code d'activation et cliquer sur Enregistrer et appliquer
L'application valide le code immédiatement — la bannière ambrée disparaît et toutes les opérations sont réactivées sans redémarrage.

## Programmes de remise
Les organismes à but non lucratif peuvent être admissibles à une licence à tarif réduit. Contactez admin@vendor.example avec votre ID d'installation et la documentation confirmant le statut d'organisme sans but lucratif.",

"Permissions & Access" => @"# Autorisations et accès
Lordalin exécute toutes les opérations en tant qu'utilisateur Windows actuellement connecté. L'utilisateur doit détenir les autorisations appropriées sur chaque système avec lequel l'application interagit.

## Première exécution — Autorisations de registre
L'application stocke les paramètres dans HKLM\SOFTWARE\BrivaRia\Lordalin. Lors du premier démarrage en tant qu'administrateur, l'application élargit l'ACL du registre pour que les utilisateurs non-administrateurs puissent lire et écrire des paramètres sans élévation lors des exécutions suivantes.
ℹ Cette étape unique est effectuée automatiquement et silencieusement.

## Opérations AC (Approuver / Refuser / Supprimer des demandes)
L'utilisateur connecté doit avoir le rôle Gestionnaire de certificats sur chaque AC.
• Dans certsrv.msc : cliquer avec le bouton droit sur l'AC → Propriétés → Sécurité
• Ajouter l'utilisateur ou son groupe AD avec l'autorisation Émettre et gérer les certificats

## Publication des CRL
L'utilisateur connecté doit avoir les droits Gérer l'AC sur chaque AC.
• Dans certsrv.msc : Propriétés de l'AC → Sécurité → ajouter l'utilisateur avec l'autorisation Gérer l'AC

## Publication / Annulation de la publication de modèles
L'utilisateur connecté doit avoir un accès en écriture à l'objet des services d'inscription de l'AC dans Active Directory.
• Chemin : CN=<NomAC>, CN=Enrollment Services, CN=Public Key Services, CN=Services, CN=Configuration, DC=...
• Utiliser ADSI Edit pour accorder l'autorisation d'écriture sur l'attribut certificateTemplates à l'utilisateur ou son groupe
⚠ Les administrateurs d'entreprise ont ce droit par défaut. L'octroyer à un utilisateur ou groupe nommé est l'approche de moindre privilège.

## Appartenance aux groupes PKI (Ajouter / Supprimer des membres)
L'utilisateur connecté doit avoir un accès en écriture à l'attribut member sur chaque groupe AD géré par l'application.
• Utiliser Utilisateurs et ordinateurs Active Directory ou Set-ACL pour accorder l'accès en écriture Member sur les groupes spécifiques

## Lecture des demandes en attente / échouées
L'utilisateur connecté a besoin d'au moins un accès en lecture (Afficher les certificats) sur l'AC pour récupérer la file d'attente des demandes en attente.
• Dans certsrv.msc : Propriétés de l'AC → Sécurité → ajouter l'utilisateur avec l'autorisation Lire

## Lectures Active Directory (LDAP)
La plupart des requêtes AD (modèles, groupes, contrôleurs de domaine, serveurs) utilisent le protocole LDAP authentifié standard et réussissent pour tout utilisateur de domaine avec les droits de lecture par défaut.

## Évaluation — Registre à distance NDES
La lecture de la configuration NDES nécessite que le service Registre à distance soit en cours d'exécution sur le serveur cible, et que l'utilisateur connecté soit un administrateur local ou membre du groupe Utilisateurs de gestion à distance sur ce serveur.

## Surveillance de l'état
Les vérifications CRL et OCSP sont des récupérations HTTP/LDAP non authentifiées et ne nécessitent aucune autorisation spéciale. Les vérifications d'état du service AC utilisent le DCOM standard et réussissent pour tout utilisateur de domaine avec un accès en lecture sur l'AC.",

"App Settings" => @"# Référence des paramètres d'application
Les paramètres d'application nécessitent un code PIN pour y accéder. Le code PIN est défini lors du premier accès et stocké sous forme de hachage PBKDF2-SHA256 dans HKLM\SOFTWARE\BrivaRia\Lordalin.

## Demandes en attente
• Domaines autorisés — Liste de suffixes de domaine séparés par des sauts de ligne. Les demandes correspondant à ces domaines sont mises en surbrillance comme attendues ; les autres affichent une icône d'avertissement
• Modèle d'OU — Modèle de caractère générique utilisé pour filtrer la recherche d'UO AD pour les demandes en attente
• Format du ticket de gestion des changements — Modèle auquel le numéro de ticket du demandeur doit correspondre (ex. : RITM* ou *RITM*). Laisser vide pour désactiver la validation des tickets.

## Courriel / SMTP
• Mode SMTP :
  — Aucun : notifications par courriel désactivées
  — Relais : relais non authentifié (serveur de messagerie sur site typique)
  — Authentifié : SMTP avec nom d'utilisateur/mot de passe et STARTTLS optionnel
  — Mot de passe d'application (M365) : préconfiguré pour smtp.office365.com:587 avec TLS
• Serveur SMTP / Port — Nom d'hôte et port de votre relais de messagerie (défini automatiquement en mode Mot de passe d'application)
• Adresse expéditeur — Adresse de l'expéditeur pour les courriels de notification de refus
• Utilisateur SMTP / Mot de passe — Informations d'identification pour les modes authentifiés (mot de passe chiffré via DPAPI CurrentUser)
• Courriel de l'équipe PKI — Destinataire de secours par défaut lorsque aucune adresse courriel du demandeur ne peut être résolue

## Groupes PKI
Groupes Active Directory pertinents pour le contrôle d'accès basé sur les rôles PKI. Chaque ligne affiche :
• Case à cocher — Marquer les groupes ayant une autorité déléguée sur les opérations PKI. Les groupes marqués sont utilisés par le moteur de risque d'évaluation.
• Nom du groupe (sAMAccountName)
• Nom distingué
Utiliser la barre de recherche pour parcourir l'AD à la recherche de groupes. Cliquer sur Analyser l'AD pour remplir la liste depuis Active Directory.

## Serveurs PKI
La liste maîtresse des serveurs connus de l'application. Chaque serveur a un nom (FQDN ou NetBIOS) et un rôle.

Rôles pris en charge :
• CA — Autorité de certification générique
• Root CA — Autorité de certification racine auto-signée
• Issuing CA — AC subordonnée qui émet des certificats d'entité finale
• OCSP — Répondeur du protocole d'état des certificats en ligne
• CDP — Point de distribution des CRL
• CEPS — Service web de stratégie d'inscription de certificats
• CEWS — Service web d'inscription de certificats
• NDES — Service d'inscription de périphériques réseau
• MGMT — Poste de travail de gestion PKI
• DB — Serveur de base de données prenant en charge l'infrastructure PKI
• OTHER — Tout autre serveur de support

## Ajout de serveurs
• Manuel — Saisir un nom de serveur dans la zone de texte, sélectionner un rôle dans la liste déroulante et cliquer sur + Ajouter. L'application valide le serveur dans l'AD avant l'enregistrement.
• Analyser l'AD — Sonde tous les serveurs Windows dans le domaine (ou une UO restreinte) via le registre distant pour détecter les rôles ADCS installés. Les serveurs trouvés sont ajoutés automatiquement.
• Ajouter depuis une OU… — Ouvre un sélecteur d'UO. Sélectionner une sous-arborescence d'UO ; tous les objets ordinateur qu'elle contient (récursivement) sont ajoutés avec le rôle choisi.
• Détecter les rôles — Sonde chaque serveur de la liste via le registre distant et met à jour son rôle selon ce qui est réellement installé. Les serveurs inaccessibles ne sont pas modifiés.

## Modification des rôles
Les rôles peuvent être modifiés à tout moment en cliquant sur la cellule Rôle dans le tableau et en sélectionnant une nouvelle valeur. Les modifications sont enregistrées immédiatement.

ℹ Cette liste alimente : la liste des AC de la recherche de certificats, la surveillance de l'état, les listes de serveurs de l'onglet Évaluation et les requêtes des AC des demandes en attente.

## Base de données
Configure l'emplacement de stockage des données d'audit :
• SQLite (par défaut) — fichier unique stocké localement ; chemin affiché et ajustable via Emplacements des données
• SQL Server / MySQL / PostgreSQL — base de données externe pour le stockage centralisé des audits ; configurer le serveur, le port, le nom de la base de données, les informations d'identification et l'authentification Windows

## Risques acceptés
Répertorie tous les éléments pour lesquels les avertissements de sécurité ont été intentionnellement supprimés. Supprimer une entrée pour réactiver l'avertissement pour cet élément sur cette machine.

## Application
• Mise à jour automatique — Vérifier automatiquement les mises à jour au démarrage
• URL source de mise à jour — URL ou chemin UNC vers le manifeste de mise à jour (par défaut : URL publique vendor.example ; remplacer par un chemin local pour les environnements sans accès Internet)
• ID d'installation — Identifiant unique à la machine. Fournir ceci pour obtenir un code d'activation.
• ID d'activation — Saisir votre code d'activation ici et cliquer sur Enregistrer et appliquer.
• Gestion du code PIN — Modifier ou réinitialiser le code PIN d'accès aux paramètres d'application
• Réinitialiser les paramètres d'application — Remet l'application dans son état d'origine : efface tous les serveurs, groupes, risques acceptés, réponses au sondage, historique d'évaluation et paramètres SMTP. L'activation est conservée.

## Emplacements des données
Affiche l'emplacement de toutes les données persistantes et permet de déplacer chaque référentiel :
• Journaux d'évaluation (CSV) — Cliquer sur Déplacer… pour choisir un nouveau dossier.
• Base de données d'audit (SQLite) — Cliquer sur Déplacer… pour choisir un nouveau dossier.
• Paramètres utilisateur — %APPDATA%\BrkrOps\Lordalin\usersettings.json (lecture seule)
• Cache de mise à jour — %APPDATA%\BrkrOps\Lordalin\UpdateCache\ (lecture seule)
ℹ Après le déplacement, les dossiers vides dans l'ancien emplacement sont nettoyés automatiquement.",

"Troubleshooting" => @"# Dépannage

## certutil : Accès refusé depuis l'AC
L'utilisateur Windows actuel ne dispose pas des droits Gestionnaire de certificats sur l'AC.
• Dans certsrv.msc : cliquer avec le bouton droit sur l'AC → Propriétés → Sécurité → ajouter votre compte avec l'autorisation Émettre et gérer les certificats
• Après l'octroi, attendre jusqu'à 5 minutes pour que le service AC prenne en compte la modification

## Publication / Annulation de la publication de modèles : Accès refusé
L'utilisateur actuel n'a pas d'accès en écriture sur l'objet AD des services d'inscription de l'AC.
• Utiliser ADSI Edit : naviguer vers CN=<NomAC>, CN=Enrollment Services, CN=Public Key Services, CN=Services, CN=Configuration, DC=...
• Cliquer avec le bouton droit → Propriétés → Sécurité → ajouter votre compte avec l'autorisation d'écriture sur l'attribut certificateTemplates

## Recherche de certificats : La recherche par modèle ne retourne rien
La base de données de l'AC stocke les modèles par OID en interne, pas par nom d'affichage.
• Utiliser des caractères génériques : *web* ou *Server* plutôt que des noms exacts
• L'application résout les noms de modèles connus en OID automatiquement lorsque les modèles ont été chargés — visiter d'abord l'onglet Opérations pour déclencher un chargement de modèles

## Recherche de certificats : La recherche SAN est très lente
Les données SAN nécessitent un appel certutil par certificat — inévitable pour les grands ensembles de résultats.
• Combiner un filtre SAN avec d'autres filtres (p. ex. Modèle + Nom DNS) pour réduire l'ensemble de résultats initial avant l'analyse SAN
• Le compteur de la barre d'état en gras (Vérification SAN : N / Total) affiche la progression

## Surveillance de l'état : La vérification CDP LDAP échoue
Prévu si la machine n'est pas jointe au domaine ou si le port LDAP 389 est bloqué. Les CDP HTTP fonctionneront tout de même.
• Confirmer que les CDP LDAP sont accessibles depuis une machine jointe au domaine
• Cet avertissement peut être accepté en toute sécurité si votre dépendance PKI aux CDP LDAP est intentionnelle

## Évaluation : NDES affiche une erreur de registre
Le service Registre à distance n'est pas en cours d'exécution sur le serveur NDES, ou TCP 445 est bloqué.
• Démarrer RemoteRegistry sur le serveur cible : sc \\<serveur> start RemoteRegistry
• Alternativement, exécuter Lordalin directement sur le serveur NDES

## Demandes en attente : La liste est vide malgré des demandes dans certsrv.msc
• Vérifier que la chaîne de configuration AC dans Paramètres → Serveurs PKI correspond exactement à la sortie certutil -dump (NomServeur\NomAC, sensible à la casse)
• Si votre utilisateur n'a pas les droits de lecture sur l'AC, la requête certutil ne retournera aucune ligne — exécuter en tant qu'utilisateur avec au moins l'autorisation Lire sur l'AC

## Base de données d'audit : N'a pas pu être initialisée
Le fichier de base de données SQLite ou son dossier peut être manquant, inaccessible ou verrouillé.
• Le dossier de la base de données est créé automatiquement au premier démarrage — si manquant, vérifier que %ProgramData%\BrkrOps\Lordalin\database\ existe et que l'utilisateur actuel a un accès en écriture
• Si la base de données a été déplacée via Emplacements des données, vérifier que le nouveau chemin est accessible
• Vérifier Paramètres → Paramètres d'application → Base de données pour le chemin configuré actuel

## Boutons d'écriture désactivés (Mode lecture seule)
L'application est en mode d'essai ou expiré et aucun code d'activation n'a été saisi.
• Ouvrir Paramètres → Application — le champ ID d'activation est disponible même en mode lecture seule
• Coller votre code d'activation et cliquer sur Enregistrer et appliquer — l'application se déverrouille immédiatement sans nécessiter de redémarrage
• Voir Aide → Licences pour les instructions d'obtention d'un code d'activation

## L'application ne revient pas au dernier emplacement après une mise à jour
S'assurer que l'application a été exécutée au moins une fois après la dernière mise à jour — l'onglet et la section de paramètres visités en dernier sont enregistrés dans les paramètres utilisateur à chaque navigation et restaurés automatiquement après un redémarrage déclenché par une mise à jour.",

"EULA" => @"# Contrat de licence utilisateur final
Lordalin — Contrat de licence utilisateur final (CLUF)
Date d'entrée en vigueur : 1er janvier 2025
Concédant : BrivaRia Inc. (« BrivaRia »), société constituée en vertu des lois du Canada.

VEUILLEZ LIRE ATTENTIVEMENT CE CONTRAT AVANT D'INSTALLER OU D'UTILISER CE LOGICIEL. EN INSTALLANT, COPIANT OU UTILISANT DE TOUTE AUTRE MANIÈRE Lordalin, VOUS ACCEPTEZ D'ÊTRE LIÉ PAR LES CONDITIONS DE CE CONTRAT. SI VOUS N'ACCEPTEZ PAS CES CONDITIONS, N'INSTALLEZ PAS ET N'UTILISEZ PAS LE LOGICIEL.

## 1. Définitions
  • « Logiciel » désigne Lordalin, y compris tous les fichiers exécutables, bibliothèques, documentations, mises à jour et tout autre matériel fourni par BrivaRia dans le cadre du présent Contrat.
  • « Usage Personnel / Laboratoire » désigne l'utilisation par une personne physique à des fins strictement non commerciales, notamment pour des laboratoires à domicile, l'apprentissage personnel, les études académiques et l'évaluation privée, sans activité commerciale, opérations d'affaires ou données organisationnelles impliquées.
  • « Usage Entreprise » désigne toute utilisation ne se qualifiant pas comme Usage Personnel / Laboratoire, notamment en environnement de production, dans le cadre d'opérations commerciales, dans des établissements d'enseignement, des entités gouvernementales ou tout environnement géré par ou pour le compte d'une organisation.
  • « Installation » désigne une instance unique du Logiciel installée sur un seul appareil.
  • « Code d'activation » désigne une clé alphanumérique unique émise par BrivaRia pour activer une Installation sous licence.

## 2. Octroi de licence

## 2.1 Licence Personnelle / Laboratoire
Sous réserve des conditions du présent Contrat, BrivaRia peut vous accorder une licence non exclusive, non transférable et révocable pour installer et utiliser le Logiciel à des fins d'Usage Personnel / Laboratoire uniquement. Une licence Personnelle / Laboratoire n'est pas automatique — elle doit être demandée directement à BrivaRia à l'adresse admin@vendor.example et est soumise à confirmation que le Logiciel ne sera pas utilisé pour gérer, soutenir ou sécuriser une infrastructure commerciale ou organisationnelle. BrivaRia se réserve le droit d'approuver ou de refuser toute demande à sa seule discrétion. Cette licence est conditionnelle au respect des éléments suivants :
  • L'utilisation est strictement non commerciale et non organisationnelle.
  • Vous êtes encouragé, sans y être obligé, à soutenir le développement par un don volontaire sur vendor.example/donate.
  • Vous ne pouvez pas redistribuer, sous-licencier ou mettre le Logiciel à la disposition d'autres utilisateurs dans le cadre de ce niveau.
  • Cette licence n'inclut pas le support technique, les engagements de niveau de service ou l'accès garanti aux mises à jour.

## 2.2 Licence Entreprise
L'Usage Entreprise nécessite une licence payante. Les tarifs en vigueur sont publiés sur https://vendor.example. Sous réserve du paiement dans les délais, BrivaRia vous accorde une licence non exclusive et non transférable pour installer et utiliser une (1) copie du Logiciel par Installation sous licence à des fins d'Usage Entreprise pendant la période de licence payée.
  • Chaque appareil exécutant le Logiciel nécessite une Licence Entreprise distincte.
  • Les licences ne sont pas transférables d'un appareil à l'autre sans le consentement écrit préalable de BrivaRia.
  • Les frais de licence ne sont pas remboursables, sauf dans la mesure requise par la loi applicable.
  • Les organismes à but non lucratif peuvent être admissibles à une licence à tarif réduit. Contactez admin@vendor.example en indiquant votre ID d'installation et la documentation confirmant le statut d'organisme sans but lucratif.
  • Pour toute demande de tarification, licence en volume ou arrangement pluriannuel, visitez https://vendor.example ou contactez admin@vendor.example.

## 3. Période d'essai
Toutes les installations fonctionnent en mode d'essai de 30 jours à compter de la date du premier lancement. Pendant la période d'évaluation, toutes les fonctionnalités opérationnelles du Logiciel sont entièrement disponibles, à l'exception de la génération de documentation, des rapports d'évaluation et des fonctions d'exportation de données. Des exemples de rapports et de documentation sont disponibles sur https://vendor.example pour prévisualiser les capacités de rapport. À l'issue de la période d'essai de 30 jours, toutes les opérations sont désactivées jusqu'à la saisie d'un Code d'activation valide. L'utilisation du Logiciel pendant la période d'évaluation ne requiert pas de paiement ; toutefois, l'utilisation continue sans Code d'activation valide constitue une violation du présent Contrat.

## 4. Restrictions
Vous ne pouvez pas :
  • Copier, modifier, traduire, adapter ou créer des œuvres dérivées du Logiciel.
  • Procéder à une rétro-ingénierie, décompiler, désassembler ou tenter d'extraire le code source du Logiciel, sauf dans la mesure permise par la loi applicable.
  • Louer, donner en crédit-bail, prêter, vendre, sous-licencier, distribuer ou transférer de toute autre manière le Logiciel ou tout droit y afférent à un tiers.
  • Supprimer ou modifier les mentions de propriété, étiquettes ou marques figurant sur le Logiciel.
  • Utiliser le Logiciel d'une manière qui viole les lois ou réglementations applicables.
  • Utiliser un Code d'activation Personnel / Laboratoire dans un environnement Entreprise.
  • Partager, publier ou transférer un Code d'activation à toute personne ou appareil autre que celui pour lequel il a été émis.

## 5. Propriété intellectuelle
Le Logiciel et toutes ses copies sont la propriété de BrivaRia, qui en conserve le titre. Tous les droits sur le Logiciel non expressément accordés par le présent Contrat sont réservés à BrivaRia. Le Logiciel est protégé par les lois canadiennes et internationales sur le droit d'auteur ainsi que par les dispositions des traités y afférents.

## 6. Mises à jour et nouvelles versions
BrivaRia peut, à sa discrétion, fournir des mises à jour, correctifs ou nouvelles versions du Logiciel. Pour les titulaires de Licence Entreprise, les mises à jour publiées pendant une période de licence active sont incluses sans frais supplémentaires. BrivaRia n'est pas tenue de fournir des mises à jour. L'installation des mises à jour est soumise aux conditions du présent Contrat.

## 7. Exclusion de garanties
LE LOGICIEL EST FOURNI « TEL QUEL », SANS GARANTIE D'AUCUNE SORTE. DANS TOUTE LA MESURE PERMISE PAR LA LOI APPLICABLE, BrivaRia EXCLUT EXPRESSÉMENT TOUTES LES GARANTIES, EXPRESSES OU IMPLICITES, NOTAMMENT LES GARANTIES IMPLICITES DE QUALITÉ MARCHANDE, D'ADÉQUATION À UN USAGE PARTICULIER ET DE NON-VIOLATION. BrivaRia NE GARANTIT PAS QUE LE LOGICIEL RÉPONDRA À VOS EXIGENCES, QUE SON FONCTIONNEMENT SERA ININTERROMPU OU EXEMPT D'ERREURS, NI QUE LES DÉFAUTS DU LOGICIEL SERONT CORRIGÉS.

## 8. Limitation de responsabilité
DANS TOUTE LA MESURE PERMISE PAR LA LOI APPLICABLE, BrivaRia NE SERA EN AUCUN CAS RESPONSABLE DES DOMMAGES INDIRECTS, ACCESSOIRES, SPÉCIAUX, EXEMPLAIRES, CONSÉCUTIFS OU PUNITIFS DÉCOULANT DU PRÉSENT CONTRAT OU DE L'UTILISATION OU DE L'IMPOSSIBILITÉ D'UTILISER LE LOGICIEL, MÊME SI BrivaRia A ÉTÉ AVISÉE DE LA POSSIBILITÉ DE TELS DOMMAGES. EN TOUT ÉTAT DE CAUSE, LA RESPONSABILITÉ GLOBALE DE BrivaRia EN VERTU DU PRÉSENT CONTRAT NE DÉPASSERA PAS LA VALEUR LA PLUS ÉLEVÉE ENTRE : (A) LE MONTANT QUE VOUS AVEZ PAYÉ POUR LE LOGICIEL AU COURS DES DOUZE MOIS PRÉCÉDANT LA RÉCLAMATION, OU (B) CENT DOLLARS CANADIENS (100 $ CAD).

## 9. Indemnisation
Vous acceptez d'indemniser, de défendre et de dégager de toute responsabilité BrivaRia ainsi que ses dirigeants, administrateurs, employés et mandataires contre toute réclamation, responsabilité, dommage, perte et dépense (y compris les honoraires juridiques raisonnables) découlant de votre utilisation du Logiciel ou de votre violation du présent Contrat.

## 10. Résiliation
Le présent Contrat est en vigueur jusqu'à sa résiliation. BrivaRia peut résilier le présent Contrat immédiatement par avis écrit en cas de violation de l'une de ses dispositions. À la résiliation, vous devez détruire toutes les copies du Logiciel en votre possession. Les Sections 4, 5, 7, 8, 9, 11 et 12 survivent à la résiliation.

## 11. Loi applicable et juridiction
Le présent Contrat est régi et interprété conformément aux lois de la Province de Québec, Canada, sans égard à ses dispositions relatives aux conflits de lois. Tout litige découlant du présent Contrat ou s'y rapportant sera soumis à la juridiction exclusive des tribunaux de la Province de Québec.

## 12. Dispositions générales
  • Intégralité de l'accord — Le présent Contrat constitue l'intégralité de l'accord entre vous et BrivaRia concernant le Logiciel et remplace toute entente antérieure ou contemporaine.
  • Divisibilité — Si une disposition du présent Contrat est jugée invalide ou inapplicable, les dispositions restantes demeurent pleinement en vigueur.
  • Renonciation — Le fait pour BrivaRia de ne pas faire respecter une disposition ne constitue pas une renonciation à son application future.
  • Contact — Demandes de licence : admin@vendor.example  |  Général : admin@vendor.example  |  Site Web : https://vendor.example

ℹ En utilisant Lordalin, vous confirmez avoir lu, compris et accepté le présent Contrat de licence utilisateur final.",

"App Migration" => @"# Migration de l'application
Ce guide explique comment déplacer Lordalin vers un nouveau serveur ou poste de travail et le restaurer dans son état opérationnel actuel. Suivez toutes les étapes dans l'ordre.

## Ce qui migre (inclus dans la sauvegarde)
• Paramètres de l'application et liste des serveurs PKI (registre)
• Risques acceptés — questionnaire, évaluation et modèles (registre + base de données)
• Journal d'audit, historique des évaluations, archive des certificats, cache AppKv (base de données)
• Enregistrements des utilisateurs TOTP (base de données)
• SMTP, noms des tâches planifiées, informations sur l'organisation et toute autre configuration (registre)
• Journaux de diagnostic (pour référence historique)

## Ce qui ne migre PAS
• Préférences d'affichage par utilisateur (mode sombre, langue) — chaque utilisateur copie son propre fichier (Étape 3).
• Cache de mise à jour — régénéré automatiquement au premier lancement.
• Cache SYSVOL GPO — régénéré lors d'une nouvelle évaluation.

ℹ L'activation est automatiquement préservée lorsque vous utilisez le flux intégré Sauvegarder → Migrer → Restaurer. Le bouton Migrer enregistre une copie chiffrée de votre état d'activation dans la sauvegarde, et le bouton Restaurer la réapplique avec le nombre correct de jours restants.

---

## Étape 1 — Sauvegarder et désactiver sur la machine source
1. Ouvrez Lordalin en tant qu'Administrateur sur la machine source
2. Naviguez vers Paramètres → Paramètres de l'application → Application
3. Faites défiler jusqu'à la section Migration de l'application
4. Cliquez sur 💾 Sauvegarder maintenant — sélectionnez un dossier de destination lorsque demandé
   Lordalin exportera vos paramètres de registre, la base de données SQLite et les journaux de diagnostic dans un dossier de sauvegarde horodaté (ex. LordalinBackup_20260413_143022)
5. Après la sauvegarde, cliquez sur 🔄 Migrer (ce bouton n'est activé qu'après une sauvegarde récente)
6. Confirmez l'avertissement de désactivation — ceci désactivera Lordalin sur la machine actuelle et copiera le lien du portail de migration dans votre presse-papier
7. Copiez le dossier de sauvegarde complet sur une clé USB, un partage réseau ou tout autre support accessible depuis la nouvelle machine

ℹ Si votre base de données d'audit utilise un SQL Server / MySQL / PostgreSQL externe au lieu du SQLite intégré, la sauvegarde n'inclura pas la base de données — utilisez les outils de sauvegarde de votre serveur de base de données séparément.

---

## Étape 2 — Installer Lordalin sur la nouvelle machine
1. Exécutez le programme d'installation de Lordalin sur la nouvelle machine
2. Lancez Lordalin une fois en tant qu'Administrateur — ceci initialise les clés de registre et crée la structure de dossiers
3. Fermez Lordalin avant de continuer

---

## Étape 3 — Restaurer sur la nouvelle machine
1. Copiez le dossier de sauvegarde (LordalinBackup_*) sur la nouvelle machine
2. Ouvrez Lordalin en tant qu'Administrateur sur la nouvelle machine
3. Naviguez vers Paramètres → Paramètres de l'application → Application
4. Faites défiler jusqu'à la section Migration de l'application
5. Cliquez sur 📂 Restaurer — sélectionnez le dossier LordalinBackup_* lorsque demandé
6. Confirmez la restauration — Lordalin importera vos paramètres de registre et la base de données, puis redémarrera automatiquement

ℹ Les préférences d'affichage par utilisateur (mode sombre, langue, dernier onglet) sont stockées par compte Windows et ne sont pas incluses dans la sauvegarde. Chaque utilisateur ayant exécuté Lordalin sur la machine source peut copier manuellement son fichier de préférences :
  Source : %APPDATA%\BrkrOps\Lordalin\usersettings.json
  Destination : même chemin sur la nouvelle machine
Le mot de passe SMTP dans ce fichier est chiffré avec DPAPI Windows et ne sera pas déchiffrable sur un autre compte — ressaisissez-le dans Paramètres → Paramètres de l'application → Courriel / SMTP après la migration.

---

## Étape 4 — Vérifier l'activation sur la nouvelle machine
1. Après le redémarrage, vérifiez que les serveurs PKI, les risques acceptés et l'historique des évaluations sont présents
2. Ouvrez Paramètres → Paramètres de l'application → Application et vérifiez l'état de l'activation
3. Si l'activation a été restaurée automatiquement depuis la sauvegarde, vous avez terminé — la licence continue avec le même nombre de jours restants

Si la restauration automatique de l'activation n'a pas réussi (ex. la sauvegarde a été créée sans utiliser le bouton Migrer) :
1. Notez le nouvel ID d'installation affiché à l'écran
2. Visitez le portail de migration de licence à https://vendor.example/migrate.html pour obtenir un nouveau code d'activation
3. Saisissez le code d'activation dans le champ ID d'activation et cliquez sur Enregistrer et appliquer

ℹ Votre licence existante vous permet d'activer sur une machine de remplacement. Visitez https://vendor.example/migrate.html pour la migration en libre-service, ou contactez admin@vendor.example si vous avez besoin d'assistance.

---

## Utiliser Restaurer pour la récupération après sinistre (même machine)
Le bouton Restaurer peut aussi être utilisé pour récupérer après une perte de données sur la machine actuelle sans migration. Cliquez simplement sur 📂 Restaurer, sélectionnez un dossier de sauvegarde précédent et confirmez. L'application redémarrera avec les paramètres et la base de données restaurés. Aucune désactivation ni réactivation n'est nécessaire lors d'une restauration sur la même machine.

---

## Dépannage

## La restauration affiche « Dossier de sauvegarde invalide »
Le dossier sélectionné doit contenir au moins LordalinSettings.reg. Vérifiez que vous avez sélectionné le bon dossier LordalinBackup_* (et non un répertoire parent).

## Base de données introuvable après la restauration
Si la base de données se trouvait dans un emplacement personnalisé sur la machine source, Lordalin pourrait ne pas la trouver au même chemin sur la nouvelle machine. Ouvrez Paramètres → Paramètres de l'application → Base de données, définissez le chemin correct et cliquez sur Enregistrer et appliquer.

## Notifications SMTP non fonctionnelles après la migration
Les mots de passe SMTP sont chiffrés avec DPAPI Windows en utilisant les informations d'identification de l'utilisateur source. Saisissez à nouveau le mot de passe SMTP dans Paramètres → Paramètres de l'application → Courriel / SMTP et cliquez sur Enregistrer et appliquer.

## Codes TOTP refusés après la migration
Les enregistrements TOTP sont stockés dans la base de données et migrent avec la sauvegarde. Si les codes sont rejetés, vérifiez que l'horloge de la nouvelle machine est synchronisée (NTP). TOTP est sensible au temps — un décalage d'horloge de plus de 30 secondes entraîne l'échec des codes.",

"Offline Collector" => @"# Collecteur hors ligne
Le Collecteur hors ligne permet à Lordalin d'évaluer les serveurs PKI qui ne peuvent pas être joints depuis le poste de travail Lordalin — serveurs isolés du réseau, segments réseau isolés, ou serveurs où le Registre distant est désactivé. Un paquet de collecte autonome est généré, exécuté sur le serveur cible par un administrateur, et le résultat chiffré est importé dans Lordalin pour une évaluation complète.

## Flux de travail
1. Dans Évaluation → Collecteur hors ligne, cliquez sur « Générer un paquet de téléchargement ».
2. Copiez le fichier ZIP généré vers le serveur cible (clé USB, partage de fichiers sécurisé, etc.).
3. Extrayez le ZIP et lisez README.txt. Exécutez le collecteur depuis une invite de commande Administrateur : Lordalin_Collector.exe --collect
4. Le collecteur produit un fichier .lordalinpkg dans le même dossier.
5. Copiez le fichier .lordalinpkg vers le poste de travail Lordalin.
6. Dans Évaluation → Collecteur hors ligne, cliquez sur « Importer » et sélectionnez le fichier .lordalinpkg.
7. Lordalin déchiffre, analyse et exécute l'évaluation complète sur les données collectées.

## Sécurité
• Chaque paquet de téléchargement contient une clé de session AES-256 unique à usage unique dans session.dat. La clé de session est stockée dans la base de données Lordalin (protégée par DPAPI) et est consommée lors de la première importation — les paquets ne peuvent pas être rejoués.
• Le fichier .lordalinpkg est chiffré en AES-256-CBC. Seule l'instance Lordalin qui a généré le paquet peut le déchiffrer.
• Ne partagez pas session.dat. Il contient la clé de déchiffrement du paquet de collecte.
• Toute activité d'importation est enregistrée dans le journal d'audit Lordalin.

## Ce que collecte le collecteur
Le collecteur s'exécute en tant qu'Administrateur sur le serveur cible et collecte :
• Registre — tous les chemins requis par les contrôles d'évaluation : LSA, WDigest, signature SMB, profils de pare-feu, Services Bureau à distance, Netlogon, BitLocker, LLMNR, Windows Update, spouleur d'impression, Credential Guard, LAPS, journalisation de blocs de script PowerShell, auto-inscription, CertSvc, NDES/MSCEP, clés d'existence de service, et toutes les clés de service des produits de sécurité
• Configuration AC — arborescence de registre CertSvc, info AC de certutil et configuration CRL, magasins de certificats (Root, CA, My)
• Configuration IIS — applicationHost.config, comptes de pools d'applications, fichiers web.config pour les applications virtuelles d'inscription, blobs de magasin de certificats WebHosting
• Configuration OCSP — arborescence de registre OCSPSvc, blobs de magasin de certificats AC (utilisés par la validation de chaîne AIA OCS-010)
• NDES — registre MSCEP, magasin de certificats AE, ACL de clés privées
• Données GPO — GUIDs GPO appliqués depuis la clé de registre GP State ; Registry.pol de chaque GPO analysé depuis SYSVOL ; stratégie de groupe locale depuis le dossier GroupPolicy de la machine. Écrit sous gpo/gpo_settings.json afin que tous les contrôles GPO (GPO-004, GPO-005, GPO-008, GPO-009) fonctionnent pleinement en mode hors ligne.
• Produits installés — ruches Uninstall 32 bits et 64 bits
• Informations système — version d'OS, nom de produit, type d'installation
• Fonctionnalités Windows — fonctionnalités et rôles de serveur installés
• Stratégie d'audit — sortie de auditpol
• Services — liste complète des services
• CAPolicy.inf — si présent à C:\Windows\CAPolicy.inf

## Parité d'évaluation
Les résultats collectés hors ligne sont évalués à l'aide des mêmes contrôles que les serveurs analysés en direct. La colonne Source dans Évaluation → Vue d'ensemble affiche « Collecte hors ligne (AAAA-MM-JJ) » pour tous les résultats dérivés d'un paquet hors ligne — la date correspond au moment où la collecte a été exécutée sur le serveur cible, et non au moment de l'importation.

## Journal du collecteur
Après l'importation, cliquez sur la ligne de session dans la liste Collecteur hors ligne pour afficher le fichier collector.log complet intégré au paquet. Le journal indique chaque étape de collecte, les avertissements éventuels (p. ex. GPO SYSVOL inaccessible) et le nombre final de fichiers.

## Paquets à usage unique
Chaque paquet généré est à usage unique. Si vous devez effectuer une nouvelle collecte (p. ex. après remédiation), générez un nouveau paquet. L'ancienne session reste dans la liste marquée comme importée.
⚠ Le collecteur doit être exécuté en tant qu'Administrateur. Un double-clic sur l'exe depuis l'Explorateur ne fonctionnera pas — ouvrez d'abord une invite de commande Administrateur.",

"Orphaned Keys" => @"# Clés orphelines
Une clé orpheline est un fichier de clé privée sur le disque qui n'a plus de certificat correspondant dans le magasin de certificats Windows. Lordalin analyse à la fois les répertoires de clés hérités CryptoAPI (CSP) et modernes CNG/KSP sur chaque serveur évalué et signale tout fichier de clé qui n'est référencé par aucun certificat dans le magasin LocalMachine.

## Pourquoi les clés orphelines s'accumulent
  • Certificat supprimé via le composant logiciel enfichable MMC, certutil -delstore, ou PowerShell Remove-Item / X509Store.Remove() — ces outils suppriment le certificat du magasin mais laissent le fichier de clé privée sur le disque
  • Certificat renouvelé ou remplacé sans nettoyer explicitement l'ancien conteneur de clés
  • Migration de profil ou transfert USMT rompt le lien entre un certificat et sa clé
  • Cycles d'inscription d'entreprise qui renouvellent les clés au renouvellement sans purger le conteneur précédent

## Emplacements de stockage des clés
Lordalin analyse les deux magasins de fournisseur sur chaque serveur évalué :

Clés héritées CryptoAPI (CSP) — magasin Machine :
  • C:\ProgramData\Microsoft\Crypto\RSA\MachineKeys

Clés CNG / KSP — magasin Machine :
  • C:\ProgramData\Microsoft\Crypto\Keys

Dans les deux cas, le nom de fichier sur le disque correspond à la propriété « Nom de conteneur unique » du certificat. Lorsqu'aucun certificat dans un magasin LocalMachine ne référence un fichier, Lordalin le signale comme orphelin.

## Comment Lordalin détecte les clés orphelines
Lordalin lit le répertoire de clés sur chaque serveur via le partage admin (\\serveur\C$\...) et compare chaque nom de fichier aux noms de conteneur uniques de tous les certificats dans les magasins LocalMachine\My, LocalMachine\Root et LocalMachine\CA. Les fichiers sans certificat correspondant sont signalés comme orphelins.

ℹ Note sur les clés CNG : en .NET, HasPrivateKey peut renvoyer True même lorsque PrivateKey est null, car X509Certificate2 .NET a un accès CNG limité. Lordalin résout le nom du conteneur via certutil plutôt que de s'appuyer sur la propriété .NET.

## Interprétation des résultats
Chaque résultat de clé orpheline affiche :
  • Nom du serveur et chemin du répertoire de clés
  • Âge du fichier (jours depuis la dernière écriture) et taille
  • Type de fournisseur (RSA/CSP ou CNG/KSP)
  • Horodatages de création et de dernière modification du fichier

Les fichiers de clés datant de plus de 90 jours sans certificat associé représentent une dette de maintenance confirmée. Les orphelins très récents (< 7 jours) peuvent indiquer un cycle de renouvellement de certificat en cours.

## Remédiation
Une fois confirmés comme orphelins, les conteneurs de clés peuvent être supprimés avec certutil -delkey.

Pour les clés CNG/KSP :
  certutil -delkey -csp ""Microsoft Software Key Storage Provider"" ""<NomDuConteneurDeClé>""

Pour les clés héritées RSA/CSP :
  certutil -delkey ""<NomDuConteneurDeClé>""

ℹ -delkey est une commande certutil cachée — elle n'apparaît pas dans la sortie de certutil /? mais est entièrement prise en charge.

Pour relier un certificat à une clé existante (si le certificat est toujours dans le magasin mais le lien est rompu) :
  certutil -repairstore my <empreinte>

## Suppression depuis Lordalin
Sélectionnez un résultat de clé orpheline dans Évaluation → serveur → onglet Clés orphelines et utilisez le bouton Supprimer. Une boîte de dialogue de confirmation s'affiche suivie d'une invite TOTP (code à usage unique). Toutes les suppressions sont enregistrées dans le journal d'audit avec le serveur, le nom de fichier, le type de clé, l'âge, la taille et l'utilisateur authentifié.

## Références
Voir Paramètres → Paramètres de l'application → Référence — cherchez « orphelin » pour des liens directs vers :
  • Stockage et récupération de clés (Microsoft Learn) — référence officielle sur la structure de répertoires CNG/CSP
  • Résolution du nom de conteneur de clés CNG (sysadmins.lv) — étude approfondie de la liaison des fichiers de clés aux certificats",

"Controls" => @"# Contrôles d'évaluation

L'évaluation Lordalin note votre infrastructure ADCS par rapport à une bibliothèque de contrôles nommés, organisés par famille. Chaque contrôle représente un risque ou une condition de santé mesurable, avec une sévérité fixe, une source de données définie, un test déterministe de réussite/échec et des conseils de remédiation. Les mêmes contrôles alimentent la grille d'évaluation, le rapport PKI exporté et l'historique des risques acceptés.

## Comment lire cette section
Sélectionnez une famille à gauche pour voir les contrôles de cette famille. Chaque page de famille liste tous ses contrôles avec :
  • Identifiant de contrôle (identifiant stable — p. ex. CA-002)
  • Sévérité en cas d'échec (Critique / Élevé / Modéré / Faible / Informatif / Bon / NA)
  • Ce que le contrôle mesure
  • Source des données (registre, LDAP, certutil, journal d'événements, réponse au sondage, collecte hors ligne)
  • Comment la décision réussite / échec est prise

## Sources de données
Les résultats proviennent d'une ou plusieurs des sources suivantes :
  • Registre distant (HKLM\SYSTEM\CurrentControlSet\…) via les partages admin SMB
  • Requêtes LDAP Active Directory (contexte Configuration, NTAuth, conteneurs d'OID)
  • Appels certutil sur chaque AC
  • Journal d'événements Windows (CertSvc, OCSPSvc, Sécurité)
  • Requêtes sur la base de données AC (RequestID, modèle, demandeur, disposition)
  • Paquets du Collecteur hors ligne pour serveurs isolés (voir Aide → Évaluation → Collecteur hors ligne)
  • Réponses au sondage de disponibilité opérationnelle (politique et procédure documentées)

## Modèle de sévérité
  • Critique — exposition immédiate ; surface d'attaque exploitable sans prérequis supplémentaire.
  • Élevé — risque significatif ; à remédier dans un cycle de planification.
  • Modéré — résultat notable ; justifie un suivi de remédiation.
  • Faible — hygiène mineure ; à traiter selon l'opportunité.
  • Informatif — avis ; aucun risque impliqué.
  • Bon — le contrôle réussit.
  • NA — le contrôle ne s'applique pas à ce rôle ou périmètre (p. ex. tâches planifiées sur une AC racine hors ligne).

## Accepter un risque
Tout résultat non-Bon peut être marqué « Risque accepté » dans Évaluation → Vue d'ensemble → clic droit. L'acceptation nécessite un nom d'approbateur et une date, et est enregistrée dans le journal d'audit. Les résultats acceptés apparaissent avec une icône de bouclier et sont exclus du calcul de sévérité lors de la prochaine analyse.",

"Controls — CA" => @"# Contrôles — Autorité de certification (AC)
La famille AC couvre la santé opérationnelle et l'intégrité structurelle de chaque AC d'entreprise : disponibilité du service, validité du certificat, publication des CRL, sauvegardes de la base, maintenance planifiée et durcissement de la surface d'administration RPC/DCOM. Les contrôles sont principalement basés sur le registre (HKLM\SYSTEM\CurrentControlSet\Services\CertSvc\Configuration) avec des appels certutil de soutien et inspection du journal d'événements Application.

## Mesure
Lordalin ouvre la ruche de registre `Configuration\<NomAC>` via les partages admin SMB, lit les valeurs DWORD / REG_BINARY pertinentes et (le cas échéant) appelle `certutil -config <AC> -getconfig` ou `-backup` pour confirmer que l'état reporté correspond au comportement réel de l'AC. Les IDs d'événement 213/210 (sauvegarde ESENT) sont interrogés pour la fraîcheur des sauvegardes ; EncryptData et les bits InterfaceFlags sont lus dans l'arborescence de registre du service.

## Contrôles de cette famille
  • CA-001 — Connectivité et disponibilité du service AC — CertSvc installé, activé (démarrage automatique) et en cours d'exécution sur chaque hôte AC.
  • CA-002 — Durée de vie du certificat AC — seuil de renouvellement dépassé — le certificat de l'AC a moins de 50 % de sa validité restante.
  • CA-003 — Échec d'intégrité de chaîne de l'AC racine — la validation de chaîne d'une AC émettrice vers l'AC racine est brisée.
  • CA-004 — Configuration de démarrage des services de certificat non automatique — StartType manuel ou désactivé.
  • CA-005 — Journalisation d'audit AC incomplète ou désactivée — AuditFilter manque des indicateurs requis.
  • CA-006 — Période de publication CRL hors plage recommandée.
  • CA-008 — Période de chevauchement CRL mal configurée.
  • CA-009 — Fenêtre de validité CRL expirée ou proche de l'expiration.
  • CA-010 — Période de validité des certificats émis hors plage recommandée.
  • CA-013 — Clé privée AC non protégée par HSM — le fournisseur de clé est un CSP/KSP logiciel.
  • CA-014 — URL AIA/CDP contenant le nom d'hôte AC — URL contenant le nom littéral du serveur au lieu d'un point de terminaison PKI connu.
  • CA-017 — IIS co-localisé sur le serveur AC — W3SVC sur un hôte AC élargit la surface d'attaque.
  • CA-018 — AC co-localisée avec un contrôleur de domaine — CertSvc et NTDS sur le même serveur.
  • CA-020 — AC d'entreprise unique — aucune redondance / réplica DR.
  • CA-021 — AC racine d'entreprise en émission active — AC racine auto-signée en ligne émettant des certificats d'entités.
  • CA-022 — Rôle non-AC détecté sur le serveur AC.
  • CA-026 — Inscription Web — /certsrv exposé.
  • CA-027 — Compte d'ordinateur AC dans Cert Publishers.
  • CA-028 — Fréquence de sauvegarde AC.
  • CA-029 — Tâches planifiées Lordalin (Sauvegarde / Nettoyage / Défragmentation).
  • CA-030 — Lecteur de base de données AC — colocalisation sur le lecteur OS.
  • CA-031 — Volume de journal de transactions AC — nombre de fichiers *.log > 200 par défaut (Paramètres de l'application → Serveurs PKI).
  • CA-032 — Chiffrement RPC de l'AC — InterfaceFlags a IF_ENFORCEENCRYPTICERTREQUEST (0x200) activé.
  • CA-033 — Modèle publié manquant dans AD — un nom court de modèle publié n'a pas d'objet correspondant dans CN=Certificate Templates.",

"Controls — OCSP" => @"# Contrôles — OCSP (Répondeur en ligne)
La famille OCSP couvre le rôle Répondeur en ligne Windows : état du service OCSPSvc, validité du certificat de signature, distribution AIA, stockage HSM de la clé, transport HTTP, journalisation d'audit et couverture de configuration de révocation pour chaque AC émettrice.

## Mesure
Lordalin lit `HKLM\SYSTEM\CurrentControlSet\Services\OCSPSvc\Responder\<config>` pour chaque configuration de révocation, analyse le certificat de signature depuis le magasin LocalMachine My (filtré par EKU id-kp-OCSPSigning 1.3.6.1.5.5.7.3.9) et croise les URL AIA configurées avec l'extension AIA du certificat de chaque AC. La co-localisation avec une AC est signalée par comparaison des noms d'hôte OCSP et AC.

## Contrôles de cette famille
  • OCS-001 — Service Répondeur OCSP — OCSPSvc installé et automatique.
  • OCS-002 — Transport IIS OCSP — application IIS hébergeant le point de terminaison.
  • OCS-003 — OCSP co-localisé avec l'AC.
  • OCS-004 — Certificat de signature OCSP — certificat présent et valide ; chaque configuration de révocation est identifiée par son nom.
  • OCS-005 — Stockage de clé du certificat de signature OCSP — HSM / fournisseur logiciel.
  • OCS-006 — Configuration de révocation OCSP — une configuration existe pour chaque AC émettrice.
  • OCS-007 — Liaison HTTP OCSP — point de terminaison joignable via HTTP.
  • OCS-008 — Journalisation d'audit OCSP — AuditFilter configuré sur le service Répondeur.
  • OCS-009 — Couverture du certificat de signature OCSP — chaque AC a une configuration répondeur avec un certificat valide.
  • OCS-010 — AIA OCSP dans les certificats AC — chaque AC émettrice porte l'URL AIA OCSP ; les AC racines ne doivent pas.",

"Controls — NDES" => @"# Contrôles — NDES (Service d'inscription des périphériques réseau)
Les contrôles NDES couvrent le serveur d'inscription SCEP utilisé par les périphériques réseau et les connecteurs MDM. Les vérifications couvrent la présence du service, les exigences de mot de passe de défi, la santé du certificat d'AE et l'alignement avec les modèles du connecteur de certificats Microsoft Intune.

## Mesure
Lordalin lit `HKLM\SOFTWARE\Microsoft\Cryptography\MSCEP\` et `HKLM\SOFTWARE\Microsoft\Cryptography\Defaults\Provider\…` sur l'hôte NDES, énumère les certificats AE dans le magasin LocalMachine My filtrés par l'EKU Agent de demande de certificat, et inspecte applicationHost.config d'IIS pour le répertoire virtuel /certsrv/mscep.

## Contrôles de cette famille
  • NDS-001 — NDES (MSCEP) non configuré — clés de registre MSCEP absentes / incomplètes.
  • NDS-002 — IIS sur serveur NDES nécessite un durcissement — /certsrv/mscep non configuré pour HTTPS uniquement.
  • NDS-003 — NDES exposant une liaison HTTP en clair — liaison port 80 pour SCEP.
  • NDS-004 — Connecteur de certificats Intune non déployé.
  • NDS-005 — Mot de passe de défi NDES non requis — EnforcePassword=0 ou défi statique.
  • NDS-006 — NDES utilisant un algorithme de hachage de signature obsolète — SHA1 négocié.
  • NDS-007 — NDES autorise les extensions de certificat fournies par le client.
  • NDS-008 — Fournisseur de stockage de clé d'AE NDES non vérifié — fournisseur de clé AE non HSM.
  • NDS-009 — Algorithme de hachage du signataire NDES — hachage configuré obsolète.
  • NDS-010 — Objets OID orphelins dans AD — objets cnOid laissés par un NDES désinstallé.
  • NDS-011 — Modèles de certificats par défaut NDES — modèles SCEP de base en usage au lieu de modèles définis par le client.
  • NDS-012 — Expiration du certificat AE NDES — fenêtre d'expiration du certificat Agent de demande de certificat.",

"Controls — Templates" => @"# Contrôles — Modèles de certificats (TPL)
Les contrôles de modèles évaluent chaque modèle d'entreprise publié à l'AC : exigences d'émission, indicateurs de nom de sujet, autorisations d'auto-inscription, EKU de signature et périodes de validité. Chaque modèle est comparé aux valeurs par défaut de Microsoft et aux schémas d'utilisation abusive connus.

## Mesure
Lordalin énumère les modèles depuis `CN=Certificate Templates,CN=Public Key Services,CN=Services,CN=Configuration,…` via LDAP, lit msPKI-Enrollment-Flag, msPKI-Certificate-Name-Flag, pKIExtendedKeyUsage, pKIExpirationPeriod et l'ACL AD sur chaque objet de modèle. Les modèles publiés par AC sont croisés avec certutil -config -dstemplate.

## Contrôles de cette famille
  • TPL-001 à TPL-014 couvrent les schémas suivants : modèles standard vs. modifiés, CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT, octrois d'auto-inscription à des groupes larges, périodes de validité excessives, algorithme / longueur de clé faible, absence d'exigence d'approbation, listes d'EKU permettant l'utilisation abusive ESC et objets de modèle abandonnés.
  • TPL-015 — Modèle personnalisé — aucun problème trouvé — résultat positif indiquant un modèle défini par le client qui réussit tous les contrôles TPL-*.

## Création de modèle de certificat — Matrice des attributs
Référence des attributs du modèle de certificat AD (pKICertificateTemplate) vus dans un vidage certutil -dsTemplate. Modifiable = propriété de modèle configurable (Oui) ou métadonnée maintenue par AD/le système à ne pas éditer à la main (Non). Voir les notes pour les cas nuancés.

| Attribut | Modifiable | But / définition |
|---|---|---|
| objectClass | Non | Définit l'objet comme top + pKICertificateTemplate. Définition de classe. |
| cn | Non (1) | Nom interne du modèle (sans espaces). Identité de l'objet. |
| name | Non (1) | Reflète cn. |
| displayName | Oui | Nom convivial affiché dans la console Modèles de certificats. |
| distinguishedName | Non | Dérivé de cn et de l'emplacement sous Public Key Services. |
| instanceType | Non | Type d'instance de l'objet AD (tête inscriptible = 4). Système. |
| whenCreated | Non | Horodatage de création. Système. |
| whenChanged | Non | Horodatage de dernière modification. Système. |
| uSNCreated | Non | Numéro de séquence de mise à jour à la création. Métadonnée de réplication. |
| uSNChanged | Non | Numéro de séquence de mise à jour au dernier changement. Métadonnée de réplication. |
| showInAdvancedViewOnly | Oui | Masque l'objet des vues ADUC par défaut. |
| nTSecurityDescriptor | Oui | L'ACL : qui peut Lire / S'inscrire / Auto-inscrire / Écrire le modèle. |
| objectGUID | Non | Identifiant d'objet unique immuable. |
| objectCategory | Non | Pointeur de classe de schéma (PKI-Certificate-Template). |
| revision | Non (2) | Version majeure. Incrémentée automatiquement par le système lors d'une édition. |
| msPKI-Template-Minor-Revision | Non (2) | Version mineure. Incrémentée automatiquement lors d'une édition. |
| msPKI-Template-Schema-Version | Oui (3) | Génération du modèle (1-4). Inscriptible mais couplée aux choix de compatibilité/fonctionnalités. |
| flags | Oui | Indicateurs généraux du modèle (p. ex. PUBLISH_TO_DS, AUTO_ENROLLMENT, EXPORTABLE_KEY). |
| pKIDefaultKeySpec | Oui | Spécification de clé CAPI héritée : 1 = AT_KEYEXCHANGE, 2 = AT_SIGNATURE. |
| pKIKeyUsage | Oui | Bits de l'extension Key Usage estampés dans les certificats émis. |
| pKIMaxIssuingDepth | Oui | pathLenConstraint pour les modèles d'AC. Inerte sur les modèles d'entité finale. |
| pKICriticalExtensions | Oui | OID des extensions marquées critiques dans les certificats émis. |
| pKIExpirationPeriod | Oui | Période de validité des certificats émis (delta FILETIME binaire). |
| pKIOverlapPeriod | Oui | Fenêtre de renouvellement avant expiration (delta FILETIME binaire). |
| pKIExtendedKeyUsage | Oui | OID d'EKU (liste de fins de type V1). |
| pKIDefaultCSPs | Oui | Liste ordonnée des fournisseurs cryptographiques (CSP/KSP). |
| dSCorePropagationData | Non | Horodatages de propagation de réplication. Système. |
| msPKI-RA-Signature | Oui | Nombre de signatures d'autorité d'enregistrement (agent d'inscription) requises. |
| msPKI-Enrollment-Flag | Oui | Masque de comportement d'inscription (approbation gestionnaire, auto-inscription, etc.). |
| msPKI-Private-Key-Flag | Oui | Gestion de la clé privée + nibbles de version OS minimale AC/client. |
| msPKI-Certificate-Name-Flag | Oui | Source du sujet et du SAN (construit depuis AD vs fourni par le demandeur). |
| msPKI-Minimal-Key-Size | Oui | Taille de clé minimale (p. ex. 2048). |
| msPKI-Cert-Template-OID | Non | OID immuable identifiant ce modèle. Défini à la création. |
| msPKI-Certificate-Application-Policy | Oui | OID de stratégie d'application (équivalent V2+ de l'EKU). |

Notes :
  • (1) cn / name — définis une fois à la création et effectivement immuables. Renommer un modèle revient à créer un nouvel objet ; on ne peut pas les réécrire en place sans casser les références.
  • (2) revision / msPKI-Template-Minor-Revision — maintenus par le système et incrémentés automatiquement à l'édition. Inscriptibles via ADSI (les admins les incrémentent parfois pour forcer la réémission par auto-inscription), mais ce ne sont pas des propriétés de configuration normales.
  • (3) msPKI-Template-Schema-Version — inscriptible, mais pas une valeur libre : liée à la génération du modèle et aux réglages de compatibilité (qui vivent aussi dans les nibbles de version de msPKI-Private-Key-Flag). Le schéma 4 est le plafond ; 2012 / 2012 R2 / 2016 / 2019 / 2022 partagent tous le schéma 4.",

"Controls — CDP" => @"# Contrôles — Point de distribution CRL (CDP)
Les contrôles CDP vérifient que chaque point de distribution CRL annoncé dans les extensions CDP des AC ou des certificats émis est joignable, sert une CRL fraîchement publiée et porte le signataire attendu. Les hôtes CDP dédiés sont validés pour le durcissement HTTP et la configuration TLS.

## Mesure
Pour chaque URL distincte observée dans CRLPublicationURLs et dans les certificats émis, Lordalin effectue une requête HTTP HEAD + GET, analyse la CRL retournée, vérifie sa signature contre le certificat AC approprié et compare ThisUpdate/NextUpdate aux seuils. Les URL LDAP sont résolues via des requêtes AD plutôt que HTTP.

## Contrôles de cette famille
  • Les entrées CDP-* couvrent : joignabilité des CRL (HTTP/HTTPS/LDAP), fraîcheur des CRL (récence de ThisUpdate), validité de chevauchement, intégrité de chaîne du signataire, protocoles mixtes dans une même chaîne et publication de CRL delta lorsque la validité de la CRL de base est longue.",

"Controls — Active Directory" => @"# Contrôles — Active Directory (ADS)
Les contrôles côté AD évaluent les objets de schéma AD qui portent l'état PKI : CN=Certificate Templates, CN=NTAuthCertificates, ACL du conteneur CN=Public Key Services et la stratégie d'audit des contrôleurs de domaine pour ces objets.

## Mesure
Lordalin lit le contexte de nommage Configuration via LDAP avec les informations d'identification de l'utilisateur en cours d'exécution, énumère les enfants du conteneur Public Key Services, lit nTSecurityDescriptor sur chaque objet et résout les SID bien connus en noms. La stratégie d'audit des contrôleurs de domaine est extraite de `auditpol /get /subcategory:Directory Service Changes` sur chaque DC (la collecte hors ligne couvre cela lorsque les DC sont isolés).

## Contrôles de cette famille
  • ADS-001 — Audit du conteneur de modèles — SACL sur CN=Certificate Templates enregistre les modifications.
  • ADS-002 — Audit d'accès aux objets de registre DC — sous-catégorie activée pour que les événements de création/suppression d'objets AD apparaissent.
  • ADS-003 — Conflit de stratégie d'audit — stratégie d'audit Classique + Avancée toutes deux configurées (casse les catégories Avancées).",

"Controls — OS Hardening" => @"# Contrôles — Durcissement OS (OS)
Les contrôles OS évaluent l'hôte Windows sous-jacent sur chaque serveur AC, OCSP, NDES, CDP et MGMT. La couverture inclut la stratégie de sécurité locale, les protocoles d'authentification, les protections contre le vol d'identifiants, RDP, le pare-feu, la stratégie d'audit, BitLocker, le déploiement LAPS, la journalisation PowerShell et l'intégrité / confidentialité du transport SMB.

## Mesure
Lordalin lit la stratégie locale directement depuis les ruches de registre appropriées : `HKLM\SOFTWARE\Microsoft\Windows\…`, `HKLM\SYSTEM\CurrentControlSet\Control\Lsa`, `HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters`, `HKLM\SYSTEM\CurrentControlSet\Services\TermService`, ainsi que les paramètres Credential Guard / Device Guard sous `HKLM\SYSTEM\CurrentControlSet\Control\DeviceGuard`.

## Contrôles de cette famille
  • OS-001 — Système d'exploitation — vérification de version OS de base.
  • OS-002 — Signature SMB — RequireSecuritySignature.
  • OS-003 — Bureau à distance — RDP activé et NLA requis.
  • OS-004 — Connexion automatique — DefaultPassword absent de Winlogon.
  • OS-005 — Contrôle de compte d'utilisateur — EnableLUA et ConsentPromptBehaviorAdmin.
  • OS-006 — Pare-feu Windows — les trois profils activés.
  • OS-007 — Niveau NTLM — LmCompatibilityLevel ≥ 5.
  • OS-008 — Protection LSA — RunAsPPL.
  • OS-009 — Compte Invité — désactivé.
  • OS-010 — Appartenance aux groupes locaux — hygiène des groupes Administrateurs / Utilisateurs Bureau à distance.
  • OS-011 — Audit OS — catégories d'audit avancées configurées.
  • OS-012 — Accès au registre — ACL HKLM\SAM / SECURITY durcie.
  • OS-013 — BitLocker — chiffrement des volumes de données.
  • OS-014 — Authentification WDigest — UseLogonCredential=0.
  • OS-015 — Spouleur d'impression — désactivé sur les hôtes PKI.
  • OS-016 — LLMNR — MulticastNameResolution=0.
  • OS-017 — Windows Update — service activé.
  • OS-018 — Verrouillage de compte — seuil de verrouillage LSA configuré.
  • OS-019 — Séparation des rôles AC — CA Administrator et Certificate Manager sont des comptes distincts.
  • OS-020 — Compte de service CertSvc — Managed Service Account ou gMSA, pas un compte utilisateur.
  • OS-021 — Conflit de stratégie d'audit GPO — audit Classique + Avancée tous deux définis.
  • OS-022 — Adéquation des règles de pare-feu — règles entrantes suffisantes pour inscription / CDP.
  • OS-023 — Credential Guard — VBS + Credential Guard activés.
  • OS-024 — Déploiement LAPS — LAPS moderne ou hérité.
  • OS-025 — Journalisation des blocs de script PowerShell — activée.
  • OS-026 — Journalisation des modules PowerShell — activée.
  • OS-027 — Chiffrement SMB — EncryptData=1 sur LanmanServer.",

"Controls — Group Policy" => @"# Contrôles — Stratégie de groupe (GPO)
Les contrôles GPO examinent chaque GPO appliquée à chaque hôte PKI : paramètres en conflit (la même clé définie avec différentes valeurs dans plusieurs GPO), valeurs inappropriées au rôle, définitions en double et distribution de certificats par stratégie qui ne correspond pas aux ancres de confiance actuelles.

## Mesure
Lordalin lit les GUID de GPO appliquées depuis `HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy\State\Machine\Extension-List`, résout les GUID en noms d'affichage de GPO via LDAP, puis analyse `\\domaine\SYSVOL\<domaine>\Policies\{GUID}\Machine\Registry.pol` pour chacune afin de reconstruire la stratégie de registre effective. La stratégie de groupe locale est lue depuis `%SystemRoot%\System32\GroupPolicy\Machine\Registry.pol` de l'hôte.

## Contrôles de cette famille
  • GPO-002 — Certificat GPO expiré — un certificat racine / intermédiaire distribué par GPO a dépassé NotAfter.
  • GPO-003 — Certificat GPO d'origine inconnue — un certificat dans une GPO de distribution de confiance ne se chaîne à aucune AC connue.
  • GPO-004 — Conflit de paramètre GPO — le même chemin+valeur de registre défini avec des données différentes dans deux GPO ou plus.
  • GPO-005 — Paramètres GPO inappropriés à l'OS — paramètre serveur appliqué à une GPO poste de travail ou vice-versa.
  • GPO-006 — Distribution de certificats GPO hors de la stratégie de domaine par défaut.
  • GPO-007 — Certificat GPO d'AC non évaluée — un certificat distribué appartient à une AC hors du périmètre évalué.
  • GPO-008 — Paramètres GPO en double — même clé+valeur+données présentes dans plusieurs GPO (bruit).
  • GPO-009 — Paramètres GPO incohérents avec le rôle — paramètres ciblés vers un rôle que le serveur cible ne détient pas.",

"Controls — Security & ESC" => @"# Contrôles — Contrôles de sécurité et vulnérabilités de modèles ESC
Cette famille regroupe deux groupes de contrôles connexes qui abordent les chemins d'attaque basés sur les certificats et la posture de surveillance de sécurité autour des hôtes PKI. Les contrôles ESC (Enterprise Certificate Security) sont tirés de la recherche « Certified Pre-Owned » de SpecterOps et couvrent les mauvaises configurations de modèles / AC qui permettent l'élévation de privilèges de domaine. Les contrôles SEC couvrent la présence d'agents SIEM / EDR et l'alerte centralisée.

## Mesure
L'évaluation ESC inspecte les indicateurs d'inscription des modèles, les indicateurs de fourniture de SAN, les exigences d'émission et les listes d'EKU ; l'évaluation AC couvre EDITF_ATTRIBUTESUBJECTALTNAME2, les octrois de modèles d'agent d'inscription et les valeurs par défaut vulnérables. L'évaluation SEC recherche les services standard de transfert SIEM (Splunk UF, Azure Monitor Agent, MMA / OMS, Elastic Agent, QRadar, LogRhythm, Wazuh) dans la table de services de l'hôte.

## Contrôles de cette famille
  • ESC-001 à ESC-015 — mauvaises configurations de modèles + AC permettant l'élévation de privilèges de domaine via l'émission de certificats (fourniture de SAN, agents d'inscription, valeurs par défaut vulnérables, contournement de liaison SID ESC9, relais NTLM ESC8 / ESC11 vers CES / ICPR, abus d'OID de groupe ESC13, contournement de SAN ESC14 / ESC15, ESC6 EDITF_ATTRIBUTESUBJECTALTNAME2).
  • SEC-001 — transfert Splunk, Azure Monitor Agent ou équivalent présent.
  • SEC-002 — Agent SIEM — au moins un service de transfert pris en charge installé et en cours d'exécution sur chaque hôte évalué.",

"Controls — Survey" => @"# Contrôles — Sondage de disponibilité opérationnelle (SRV)
La famille Sondage codifie les questions de politique et de procédure qui ne peuvent pas être mesurées automatiquement — la clé de l'AC racine a-t-elle été sauvegardée sur un support hors ligne ? Existe-t-il un document de politique de certificats ? Les administrateurs d'AC sont-ils gérés par PAM ? Les réponses sont capturées dans Évaluation → Sondage, persistées dans la BD et agrégées dans la même grille de résultats que les contrôles automatiques.

## Mesure
Les réponses au sondage sont stockées par ID de question dans la base de données d'audit. Une réponse manquante devient un résultat « Informatif » invitant l'utilisateur à répondre ; une « mauvaise » réponse (Non pour la plupart des questions, Oui pour les questions BadOnYes telles que « L'AC racine est-elle hébergée sur un hyperviseur de production ? ») apparaît à la sévérité configurée sur la définition de la question. Certaines questions prennent en charge des ensembles de réponses par cases (p. ex. fréquence de sauvegarde : Quotidien / Hebdomadaire / Mensuel / Personnalisé) avec un champ texte libre pour Personnalisé.

## Contrôles de cette famille
  • SRV-001 — Protection de clé HSM — les clés d'AC (racine) hors ligne sont-elles protégées par HSM ?
  • SRV-002 — AC racine hébergée sur un hyperviseur de production.
  • SRV-003 — Processus de sauvegarde AC documenté.
  • SRV-004 — Cadence de test de restauration de sauvegarde AC.
  • SRV-005 — Politique de certificats (CP) documentée.
  • SRV-006 — Disponibilité publique de la CP.
  • SRV-007 — Déclaration des pratiques de certification (CPS) documentée.
  • SRV-008 — Disponibilité publique de la CPS.
  • SRV-009 — Gestion du cycle de vie des certificats.
  • SRV-010 — Gestion du changement.
  • SRV-011 — Poste de travail à accès privilégié pour les opérations PKI.
  • SRV-012 — Modèle AD à niveaux.
  • SRV-013 — Gestion d'accès privilégié pour les comptes d'administration AC.
  • SRV-014 — Surveillance SIEM des événements PKI.
  • SRV-015 — Plan de réponse aux incidents.
  • SRV-016 — Audit PKI récent.
  • SRV-017 — Procédure d'accès à l'AC hors ligne.
  • SRV-018 — Sécurité physique de l'AC hors ligne.
  • SRV-019 — Redondance de l'AC hors ligne.
  • SRV-020 — Réponse en cas de compromission de clé.
  • SRV-021 — Cérémonie de génération de clé.
  • SRV-022 — Destruction des clés retirées.
  • SRV-023 — Plan de réponse aux incidents PKI.
  • SRV-024 — Planification de migration post-quantique.
  • SRV-025 — Processus de départ d'administrateur AC.
  • SRV-026 — Journalisation d'activation de l'AC racine.",

"Controls — Management" => @"# Contrôles — Gestion (MGT)
La famille Gestion couvre la préparation côté poste de travail pour exécuter Lordalin et effectuer l'administration ADCS : outils RSAT installés, modules PowerShell disponibles et joignabilité réseau vers toutes les AC évaluées.

## Contrôles de cette famille
  • MGT-001 — Outils ADCS RSAT — console d'administration AD CS (certsrv.msc), console Répondeur en ligne (ocsp.msc), MMC Modèles de certificats (certtmpl.msc) et Vue PKI (pkiview.msc) présents. Lorsque MGT-001 échoue, les autres rôles (AC, OCSP, NDES) restent évaluables, mais les commandes de remédiation affichées dans le texte de recommandation supposent que les outils sont installés.",

"Database Migration" => @"# Migration de base de données
Lordalin est livré avec une base SQLite locale chiffrée. Lorsque le déploiement dépasse un hôte de gestion unique — plusieurs opérateurs, plusieurs installations Lordalin partageant l'état, le Service de synchronisation AC alimentant un pipeline d'audit, ou simplement le besoin de sauvegarder les données avec le reste du parc SQL — la base active peut être migrée vers SQL Server, MySQL / MariaDB ou PostgreSQL. La migration est une **copie de données unique** de SQLite vers le moteur cible, suivie d'un basculement d'exécution qui dirige chaque lecture et écriture vers le moteur externe au prochain lancement.

## Par où commencer
Paramètres → Paramètres d'application → Base de données. Chaque moteur (SQLite, SQL Server, MySQL, PostgreSQL) a sa propre tuile. Sélectionnez la tuile du moteur cible, remplissez Serveur / Port / Base / Nom d'utilisateur / Mot de passe / Mode d'authentification, et cliquez sur **Tester la connexion**. Un ✔ vert confirme que Lordalin peut joindre le moteur ; un ✘ rouge affiche l'erreur exacte du pilote.

## ""Utiliser comme base principale"" — le seul point de validation
Une fois que la connexion passe le test, cochez **Utiliser comme base principale** sur la tuile du moteur cible. Il n'y a pas de bouton « Migrer » séparé — la case à cocher est le seul point de validation. Lorsque vous la cochez sur un moteur autre que SQLite, Lordalin :
  1. Refuse de continuer si vous n'êtes pas administrateur et propose un relancement en un clic (l'écriture du registre nécessite une élévation ; migrer sans élévation laisse un demi-état qui coince le prochain lancement).
  2. Affiche une boîte de dialogue de confirmation expliquant l'action. Première fois : « copier les données 1-way depuis SQLite vers <moteur> ». Déjà migré : « redirection de la connexion active uniquement ».
  3. Enregistre les détails de la connexion (serveur / base / utilisateur / mot de passe) dans l'emplacement par-tuile **avant** toute autre opération.
  4. Re-sonde la connexion avec un délai de 5 secondes. Tout échec → l'étiquette d'état affiche la raison exacte → moteur principal NON modifié.
  5. Efface complètement la base de données cible (chaque table, vue, séquence, contrainte FK) afin que la migration aboutisse toujours sur un schéma garanti vide.
  6. Exécute `ApplyMigrations(target)` pour recréer le schéma canonique Lordalin dans le dialecte cible.
  7. Copie chaque ligne de chaque table utilisateur de SQLite vers la cible, par lots de 500 lignes, avec un compteur de progression en direct dans l'étiquette d'état.
  8. Exécute une vérification du nombre de lignes par table (`source vs cible`). Toute incohérence interrompt avant tout changement de registre.
  9. Persiste les nouveaux détails de connexion dans `HKLM\SOFTWARE\BrivaRia\Lordalin` (le chemin de registre public et annoncé) ET reflète les mêmes valeurs dans la table `AppKv` du moteur cible afin que l'interface et les données concordent.
  10. Relit le registre et compare aux valeurs que Save aurait dû écrire — détecte la virtualisation du registre Windows (écritures redirigées vers `VirtualStore` lorsque le jeton de lancement n'était pas réellement élevé). Toute incohérence produit une boîte de dialogue d'erreur dure plutôt qu'un demi-état silencieux.
  11. Vous invite à redémarrer Lordalin. Sur Oui, le nouveau processus démarre élevé et `Program.Main` lit le registre maintenant à jour, ouvre le moteur externe, et chaque opération d'audit / d'évaluation / de paramètres s'exécute contre lui.

## Revenir à SQLite
La case à cocher de la tuile SQLite ne nécessite **jamais** d'administrateur. Le retour est le chemin de récupération — si une migration échoue partiellement, ou si vous voulez revenir en arrière, vous cochez **Utiliser comme base principale** sur la tuile SQLite et redémarrez. Pas d'élévation. Pas de migration. SQLite reste l'état par défaut sûr et toujours fonctionnel.

## Et mes données SQLite après la migration ?
La migration ouvre SQLite **en lecture seule** et écrit une sauvegarde pré-migration (`lordalin.db.pre-migrate-<horodatage>.bak`) plus ses fichiers compagnons `-wal` / `-shm` à côté du fichier actif avant toute lecture. Même un plantage en cours de migration ne peut pas modifier la source. Après une migration réussie, le fichier SQLite est intact et la sauvegarde reste comme un instantané supplémentaire — vous pouvez supprimer les deux après vous être assuré que le moteur externe est sain.

## Identifiants par moteur
Le champ de mot de passe en haut de chaque tuile de moteur est **par moteur**. Passer de MySQL à SQL Server à PostgreSQL ne perd pas le mot de passe précédemment saisi pour MySQL — chaque moteur conserve son propre secret chiffré DPAPI dans `HKLM\SOFTWARE\BrivaRia\Lordalin` (noms d'emplacement `AuditLive<Moteur>DbPasswordEnc`). Le moteur actuellement actif reflète également son mot de passe dans l'emplacement global hérité `AuditLiveDbPasswordEnc` afin que la sonde de démarrage de `Program.Main` trouve le bon identifiant sans recherche conditionnelle.

## Sonde de démarrage et bascule automatique
À chaque lancement, `Program.Main` lit `AuditLiveDbType` depuis le registre. Si la valeur est différente de `SQLite`, Lordalin ouvre une connexion dans un délai de 8 secondes. Si la sonde échoue (réseau indisponible, mot de passe pivoté côté serveur, schéma supprimé, etc.) Lordalin **bascule sur SQLite pour cette session** et affiche une boîte de dialogue unique « Bascule de la base de données active » depuis la fenêtre principale expliquant la raison. Le fichier SQLite et sa sauvegarde sont toujours en place ; vous pouvez corriger la connexion depuis la tuile et redémarrer.

## Vérification d'une migration après coup
Ouvrez le dernier journal verbeux (Paramètres → Journaux, ou le fichier sous `%ProgramData%\BrkrOps\Lordalin\Logs\`) et recherchez :
  • `SetPrimary(<moteur>): registry readback OK — values committed` — l'écriture du registre a réellement abouti.
  • `Migration verify: all <N> table(s) match source row counts; <M> record(s) copied total.` — chaque table source non vide a été copiée.
  • `Startup: configured live DB '<moteur>' probe OK — using as primary` — après redémarrage, le moteur actif a basculé avec succès.
  • `LoadAllTotpUsers: liveDb=<moteur>, conn=…` — confirmation que les requêtes suivantes atteignent le nouveau moteur.

Si l'une de ces lignes est absente, la migration n'a pas complètement abouti. La boîte de dialogue de bascule ou l'étiquette d'état en ligne de la tuile de base nommera le mode de défaillance (authentification, réseau, schéma, registre, incohérence du nombre de lignes).",

"MySQL Setup" => @"# Installation de MySQL / MariaDB
Lordalin se connecte à MySQL 5.7+ ou MariaDB 10.4+ via le pilote MySqlConnector intégré. La même base peut héberger les données de plusieurs installations Lordalin — Lordalin est le seul à écrire dans ses tables, et la concurrence en lecture est sans restriction.

## Création de la base et du compte
Exécuter sur l'hôte MySQL en tant que compte privilégié (root ou équivalent DBA) :

```sql
CREATE DATABASE lordalin CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;
CREATE USER 'lordalin'@'%' IDENTIFIED BY '<mot-de-passe-fort>';
GRANT ALL PRIVILEGES ON lordalin.* TO 'lordalin'@'%';
FLUSH PRIVILEGES;
```

Remarques sur les privilèges :
  • Lordalin nécessite les droits DDL (CREATE/ALTER/DROP TABLE) car l'outil de migration recrée le schéma à la première utilisation et `ApplyMigrations` ajoute des tables / colonnes au fil du temps. Limitez la portée du compte à la seule base `lordalin` — n'accordez pas globalement.
  • `utf8mb4` est requis. De nombreux sujets de certificat et descriptions de modèles contiennent des caractères non-ASCII ; `utf8` (l'alias pour l'ensemble hérité de 3 octets) altère silencieusement les séquences de 4 octets.
  • Pour MySQL intégré à Active Directory, utilisez un compte de service et cochez **Auth Windows — Compte de service** sur la tuile MySQL. Le pilote s'authentifie via le plugin Kerberos PAM si MariaDB / MySQL Enterprise est configuré pour cela ; sinon, revenez à l'authentification SQL avec un mot de passe fort de compte de service.

## Exigences réseau
  • Port par défaut `3306` (TCP). Lordalin accepte un port personnalisé via le champ Port de la tuile.
  • TLS est activé par défaut (`SslMode=Required` dans la chaîne de connexion construite par Lordalin). La tuile MySQL comporte une case **Exiger une connexion chiffrée** — la décocher bascule la chaîne de connexion vers `SslMode=None` et déclenche le contrôle **DB-001 — Chiffrement de la connexion à la base d'audit** lors de la prochaine évaluation. Conservez TLS activé sauf pour des tests de labo de courte durée ; sur un certificat auto-signé, MariaDB / MySQL accepte la connexion mais la chaîne de validation est permissive — épinglez un certificat signé par une AC et faites-le tourner comme tout service interne.
  • Ouvrez le port TCP choisi depuis chaque poste Lordalin, chaque hôte AC (si le Service de synchronisation AC est activé) et le compte d'exécution du service de synchronisation s'il est authentifié Windows.

## Remplir la tuile
Paramètres → Paramètres d'application → Base de données → MySQL :
  • **Serveur** — le FQDN de l'hôte MySQL, par ex. `db01.contoso.com`.
  • **Port** — laissez 0 pour la valeur par défaut (3306) ou définissez explicitement.
  • **Base de données** — `lordalin` (ce que vous avez utilisé dans le `CREATE DATABASE` ci-dessus).
  • **Nom d'utilisateur / Mot de passe** — le compte créé ci-dessus.
  • **Authentification** — Auth SQL pour nom d'utilisateur + mot de passe ; Auth Windows — Utilisateur actuel / Compte de service pour les déploiements basés sur Kerberos.
  • Cliquez sur **Tester la connexion** → attendez le ✔ vert.
  • Cochez **Utiliser comme base principale** pour migrer depuis SQLite. Voir Aide → Installation → Migration de base de données pour le flux complet de migration.

## Spécificités du moteur gérées automatiquement
  • L'adaptateur DDL de Lordalin réécrit les types SQLite vers les équivalents MySQL (`TEXT` → `LONGTEXT`, `BLOB` → `LONGBLOB`, `INTEGER PRIMARY KEY AUTOINCREMENT` → `BIGINT AUTO_INCREMENT PRIMARY KEY`) et supprime automatiquement les clauses `DEFAULT` interdites par MySQL sur les colonnes `TEXT`/`BLOB`/`JSON`/`GEOMETRY`.
  • `Key` et `Value` sont des mots réservés dans MySQL ; Lordalin les entoure de backticks (``` `Key` ```) à chaque lecture et écriture.
  • Les contraintes de clé étrangère sont supprimées en masse avant l'étape d'effacement lors d'une re-migration afin que DROP TABLE ne trébuche jamais sur l'ordre.

## Modes de défaillance courants
  • `Access denied for user '…'` — mauvais mot de passe ou l'utilisateur n'a pas le privilège sur la base `lordalin`. Réexécutez `GRANT ALL ON lordalin.*` et `FLUSH PRIVILEGES`.
  • `Unable to connect to any of the specified MySQL hosts` — port bloqué, adresse de liaison MySQL définie sur `127.0.0.1`, ou `skip-networking` activé dans `my.cnf`. Corrigez la configuration serveur et redémarrez MySQL.
  • `Authentication method 'caching_sha2_password' not supported` — incompatibilité MySqlConnector ancien / authentification par défaut plus récente. Soit changez le plugin d'auth de l'utilisateur en `mysql_native_password`, soit mettez à jour le pilote (intégré à Lordalin — ouvrez un ticket de support).
  • La migration s'interrompt avec `Post-copy verification failed` — un nombre de lignes par table était insuffisant. Cherchez le nom de la table dans le journal verbeux et vérifiez `SHOW TABLE STATUS` pour des problèmes de classement ou de moteur de stockage.",

"PostgreSQL Setup" => @"# Installation de PostgreSQL
Lordalin se connecte à PostgreSQL 12+ via le pilote Npgsql intégré. Même posture générale que MySQL — Lordalin possède sa base, plusieurs installations peuvent la partager pour la concurrence en lecture, et le moteur est configuré par tuile.

## Création de la base et du compte
Exécuter en tant que superutilisateur `postgres` (ou équivalent) :

```sql
CREATE DATABASE lordalin ENCODING 'UTF8' LC_COLLATE='fr_CA.UTF-8' LC_CTYPE='fr_CA.UTF-8' TEMPLATE=template0;
CREATE USER lordalin WITH PASSWORD '<mot-de-passe-fort>';
GRANT ALL PRIVILEGES ON DATABASE lordalin TO lordalin;
-- Basculer vers la nouvelle base et accorder l'accès au niveau du schéma pour la création de tables
\c lordalin
GRANT ALL ON SCHEMA public TO lordalin;
```

Les deux GRANT sont importants : `GRANT ALL` au niveau base autorise la connexion et la création de tables ; `GRANT ALL ON SCHEMA public` au niveau schéma est requis sur PostgreSQL 15+ où l'ACL par défaut du schéma a été resserrée (le schéma public n'accorde plus automatiquement `CREATE` à tous les utilisateurs).

## Réseau et TLS
  • Port par défaut `5432` (TCP). Passez un port personnalisé dans le champ Port de la tuile.
  • Lordalin définit `SslMode=Require` par défaut ; la validation de chaîne de certificat est permissive (même posture que MySQL). La tuile PostgreSQL comporte une case **Exiger une connexion chiffrée** — la décocher bascule la chaîne de connexion vers `SslMode=Disable` et déclenche le contrôle **DB-001 — Chiffrement de la connexion à la base d'audit** lors de la prochaine évaluation. Conservez TLS activé pour tout déploiement qui traverse un segment non fiable ; même les entrées `pg_hba.conf` de labo devraient préférer `hostssl` à `host` pour que le canal soit toujours chiffré.
  • Ajoutez les IP du poste / de l'hôte AC à `pg_hba.conf` avec `hostssl` et `md5` ou `scram-sha-256` pour l'auth SQL, ou `gss` pour Kerberos. Rechargez PostgreSQL après modification.

## Remplir la tuile
Paramètres → Paramètres d'application → Base de données → PostgreSQL — mêmes champs que MySQL. Testez d'abord la connexion, puis cochez **Utiliser comme base principale** pour migrer.

## Spécificités du moteur
  • L'adaptateur DDL mappe `INTEGER PRIMARY KEY AUTOINCREMENT` → `BIGSERIAL PRIMARY KEY`. Les colonnes à mots réservés (`""Key""`, `""Value""`) sont entre guillemets doubles.
  • `DROP TABLE … CASCADE` est utilisé pendant l'étape d'effacement pré-migration pour nettoyer les objets dépendants (vues, séquences laissées par les colonnes `BIGSERIAL` précédentes).
  • `INSERT … ON CONFLICT(""Key"") DO UPDATE` alimente l'upsert par clé (`AppKv`) afin que les instances Lordalin concurrentes puissent écrire sans se bloquer mutuellement.

## Modes de défaillance courants
  • `permission denied for schema public` (PG 15+) — étape `GRANT ALL ON SCHEMA public TO lordalin;` manquée. Exécutez-la et réessayez.
  • `SSL error: certificate verify failed` — `SslMode=Require` ne valide pas la chaîne, mais `Trust Server Certificate=false` (par défaut) le fait pour des raisons de liste de chiffrement. Si le serveur utilise un certificat auto-signé et que vous acceptez la confiance, aucune action requise ; sinon, installez la chaîne sur l'hôte PostgreSQL.
  • La migration s'interrompt avec des erreurs FK — l'étape WipeExternalDb supprime toutes les contraintes FK au préalable. Si l'erreur persiste, exécutez manuellement `DROP SCHEMA public CASCADE; CREATE SCHEMA public; GRANT ALL ON SCHEMA public TO lordalin;` et réessayez.",

"Controls — Foreign Forest" => @"# Contrôles — Forêt étrangère (FRST)
La famille FRST couvre l'opérabilité du scan inter-forêts. Ces contrôles ne s'émettent que lorsque des forêts étrangères sont enregistrées sous Paramètres → Paramètres d'application → Configs → Forêts étrangères ET que la case **Scanner les forêts étrangères** est cochée sur l'onglet Aperçu. Voir Aide → Opérations → Scan des forêts étrangères pour le flux de travail environnant.

## Mesure
  • FRST-01 signale si la liaison LDAP à chaque forêt étrangère enregistrée a réussi pendant la découverte — même chemin de code qui peuple la liste des AC des forêts étrangères, mais évalué en tant que contrôle par forêt afin que l'opérateur puisse voir d'un coup d'œil quelles forêts sont accessibles et lesquelles ne le sont pas.
  • FRST-02 signale si les identifiants enregistrés (ou l'identité de l'opérateur basée sur la confiance) ont réellement le privilège de lire le registre de chaque serveur de forêt étrangère. La vérification s'exécute comme une sonde préliminaire avec identifiants `RegistryKey.OpenRemoteBaseKey` contre `HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProductName`. Succès = `Bon`. Accès refusé / pare-feu RPC / inaccessible = `Élevé`.

## Contrôles de cette famille
  • FRST-01 Liaison LDAP forêt étrangère — `Bon` lorsque la découverte LDAP contre le DNS racine de la forêt a renvoyé un configurationNamingContext utilisable. `Élevé` (par forêt) lorsque la liaison a déclenché une exception ; le texte du résultat nomme le mode d'auth (confiance vs identifiants explicites) et la classe d'exception.
  • FRST-02 Privilège de scan serveur forêt étrangère — `Bon` lorsque la sonde du registre distant contre un serveur étiqueté pour une forêt étrangère a renvoyé la valeur attendue. `Élevé` (par serveur) lorsque la sonde a échoué ; le texte du résultat nomme l'exception et note que les contrôles NDS-*, OS-* et IIS-* ne peuvent pas évaluer cet hôte dans cette exécution — seuls les contrôles pilotés par LDAP et les sondes de santé des certs AC ont des résultats significatifs pour lui.

## Effet sur le score par serveur
Lorsque FRST-02 signale `Élevé` pour un serveur, le score d'Aperçu par serveur pour cet hôte s'affiche `N/A` au lieu du score trompeur partiel-de-données qui aurait autrement résulté de la poignée de lignes Bonnes que les vérifications LDAP-seules ont produites. Cela rend évident dans l'Aperçu que l'hôte n'a pas réellement été scanné, plutôt qu'il a obtenu un bon score.

## Pointeurs de remédiation
  • FRST-01 — vérifiez que les contrôleurs de domaine de la forêt étrangère sont accessibles sur TCP 389 / 636 depuis le poste. Confirmez que le DNS résout le DNS racine de la forêt. Confirmez les horloges dans les cinq minutes. Si vous utilisez des identifiants explicites, confirmez que le compte n'est pas verrouillé / expiré (`net user <compte> /domain` contre le DC étranger).
  • FRST-02 — les identifiants enregistrés (ou le principal de confiance) doivent être membre du groupe Administrateurs local sur le serveur cible, ou avoir les droits d'accès registre / WMI dont les contrôles d'évaluation ont besoin (service Registre distant en cours d'exécution, pare-feu RPC ouvert, ""Activation à distance"" optionnelle sur les espaces de noms WMI). Pour les configurations basées uniquement sur la confiance où la confiance limite les identifiants, enregistrez des identifiants explicites avec le privilège requis sur l'entrée de forêt étrangère.",

"Administrator Badge" => @"# Badge Administrateur
Lorsque Lordalin est lancé en tant qu'Administrateur, une étiquette blanche **Administrator** apparaît dans la barre de titre à côté du logo Lordalin. Le badge est un signal visuel rapide indiquant que les opérations destructives — écritures dans le registre vers le chemin public des paramètres Lordalin, installation du service Windows (LordalinCaSync), validation registre pour la migration de base, enregistrement des tâches planifiées — réussiront sans nouvelle demande UAC.

## Quand s'affiche-t-il
Le badge n'est visible que lorsque le jeton du processus en cours est réellement élevé. La visibilité est pilotée par `AppSettings.IsRunningAsAdmin()`, qui appelle `WindowsPrincipal.IsInRole(WindowsBuiltInRole.Administrator)` sur le jeton actuel (et non sur l'appartenance aux groupes de l'utilisateur). Un lancement utilisateur standard masque entièrement le badge.

## Pourquoi pas de demande UAC au redémarrage
Les invites UAC ne se déclenchent que lors de l'*élévation* à partir d'un jeton non élevé. Si le processus parent Lordalin était déjà élevé et redémarre lui-même (par ex. l'invite post-migration « Redémarrer Lordalin pour commencer à l'utiliser »), Windows transmet le jeton élevé à l'enfant sans demander. Le badge qui apparaît sur un lancement sans UAC ne ment donc pas — il signifie qu'une étape précédente de la chaîne de lancement a déjà accepté l'UAC et que l'élévation s'est propagée.

## Vérifier que le badge ne ment pas
Passez la souris sur le badge — l'info-bulle affiche trois signaux indépendants extraits du jeton Win32 :
  • **IL (niveau d'intégrité obligatoire)** — `High` = réellement élevé ; `Medium` = utilisateur standard ; `Low` = bac à sable.
  • **ElevType** — `Full` = élevé via UAC cette session ; `Limited` = la moitié filtrée d'un jeton divisé ; `Default` = UAC désactivé OU compte Administrateur intégré (les deux fonctionnent en High par défaut).
  • **IsAdmin** — la vérification de rôle qui pilote la visibilité du badge.

`IL=High` est la vérité sans ambiguïté. Le système d'exploitation ne ment pas à ce sujet. Un badge qui s'affiche mais signale `IL=Medium` est un bug — ouvrez un ticket.

## Ce qui change quand le badge est visible
  • Paramètres → Base de données → tuiles de moteur externe vous permettent de cocher **Utiliser comme base principale** sans que la barrière administrative se déclenche (l'écriture du registre nécessaire pour le basculement du moteur réussira).
  • Paramètres → Application → Réinitialiser les paramètres de l'application peut déclencher son effacement du registre sans nouvelle demande UAC.
  • Installation / désinstallation du service de synchronisation AC (Paramètres → Base de données → moteur externe) peut écrire dans le SCM.
  • Les tâches planifiées s'enregistrent contre le Planificateur de tâches local.

Revenir à SQLite ne nécessite jamais le badge — ce chemin est la sortie de récupération et contourne entièrement l'élévation.",

"Health Probes" => @"# Sondes de santé (CEPS / CEWS / NDES)
Opérations → Vue Santé exécute une passe de sondes par serveur sur chaque rôle ADCS basé sur IIS, plus le certificat AE NDES. Les sondes sont plus profondes qu'une vérification de port TCP : elles atteignent le point de terminaison de service réel ou lisent le certificat réel, donc un serveur avec le port 443 accessible mais le service ADCS sous-jacent mal configuré apparaît comme dégradé.

## CEPS / CEWS — accessibilité de service.svc
Pour les hôtes du Service de stratégie d'inscription de certificats (CEP / CEPS) et du Service Web d'inscription de certificats (CES / CEWS), Lordalin sonde le point de terminaison WCF `service.svc` aux chemins IIS standard :
  • `https://<hôte>/<app>/service.svc/CEP/service.svc` — le chemin KBR (Renouvellement basé sur les clés) plus profond que certaines installations requièrent.
  • `https://<hôte>/<app>/service.svc` — le chemin canonique servi par la plupart des installations.

Lordalin lit `applicationHost.config` de chaque serveur pour découvrir les chemins d'application réellement installés et essaie chacun. Une réponse `400 Bad Request` de `service.svc` est une réponse saine — WCF attend SOAP / POST, pas GET, et le 400 confirme que le point de terminaison existe et est câblé. Un `404` ou une réinitialisation de connexion signifie que le service ne sert pas réellement sur cet hôte même si le port est ouvert.

Le résultat alimente les champs **CepsServiceReachable** et **CewsServiceReachable** de la grille Vue Santé. ✅ vert = point de terminaison qui répond ; ⚠ jaune = port joignable mais `service.svc` ne répond pas ; ✘ rouge = inaccessible.

## NDES — certificat AE
Pour les hôtes NDES, Lordalin lit le magasin de certificats LocalMachine\My via le registre distant et recherche un certificat avec l'**EKU Agent de demande de certificat** (`1.3.6.1.4.1.311.20.2.1`). Le sélecteur préfère le certificat le plus récent actuellement valide (`NotBefore ≤ maintenant ≤ NotAfter`, `NotAfter` le plus récent) ; si aucun n'est actuellement valide, il revient au certificat avec le `NotAfter` le plus récent dans l'ensemble.

Les versions précédentes de cette vérification acceptaient également les certificats avec l'EKU Système de fichiers chiffré (`1.3.6.1.4.1.311.10.3.4`) car certains certificats CEP Encryption le portent. Cela produisait de fausses alertes « expiré il y a N jours » sur les hôtes qui n'avaient aucun certificat AE expiré mais portaient un ancien certificat EFS dans le même magasin. Le matcher actuel est limité à Agent de demande de certificat uniquement — voir Vue Santé → Section Serveur NDES pour l'affichage NotBefore / expiration la plus proche.

Le journal verbeux enregistre chaque sélection : `GetNdesRaCertEarliestExpiry [<hôte>] : N CertRequestAgent cert(s) ; selected NotBefore=… NotAfter=… (active=True/False)`. Si un renouvellement semble erroné, cette ligne de journal nomme le nombre de certificats correspondants et lequel a été sélectionné.",

"Server Role Detection" => @"# Détection des rôles de serveur
Le bouton Détecter les rôles dans Paramètres → Paramètres d'application → Serveurs PKI sonde chaque serveur enregistré et attribue le rôle correct : AC racine, AC émettrice, AC de politique, AC racine d'entreprise, OCSP, NDES, CDP, CEWS, CEPS, CAWE, MGMT, BD, HV. La sonde superpose trois signaux indépendants, passant au suivant lorsque le précédent n'est pas autoritaire.

## Cascade de détection
  1. **PowerShell Get-WindowsFeature** (autoritaire). Lordalin exécute `Invoke-Command -ComputerName <hôte> -ScriptBlock { Get-WindowsFeature -Name ADCS-* … }` et lit les noms de fonctionnalité résultants. Tout rôle inféré de cette liste remplace le rôle stocké.
  2. **Registre distant — clé ServerLevels** (autoritaire). Lorsque WinRM est indisponible, Lordalin se rabat sur la lecture de `HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Server\ServerLevels` via le registre distant — même magasin de support que Get-WindowsFeature.
  3. **Registre distant — clés service / config** (heuristique). Lorsque ni WinRM ni ServerLevels ne sont lisibles, l'inférence de rôle provient de la présence de clés spécifiques au service (`SYSTEM\CurrentControlSet\Services\CertSvc`, `SOFTWARE\Microsoft\Cryptography\MSCEP`, `SOFTWARE\Microsoft\CES`, `SOFTWARE\Microsoft\Cryptography\PolicyServers`, etc.).

## Introspection IIS — remplace le repli CDP général
Lorsque Web-Server est installé mais qu'aucun indicateur de fonctionnalité ADCS-Enroll-Web-* n'est défini, Lordalin appelle `IisService.GetInfo(hôte)` et parcourt les pools d'applications + chemins d'applications virtuelles réels avant de revenir par défaut à CDP :
  • Pool d'applications nommé `SCEP` ou chemin d'application contenant `/mscep` → **NDES**.
  • Pool d'applications `ADCS-Web-Svc` ou chemin / pool contenant `_CES_` → **CEWS**.
  • Pool d'applications `ADCS-Web-Pol` ou chemin contenant `ADPolicyProvider_CEP` / `_CEP_` → **CEPS**.
  • Application au chemin exact `/CertSrv` (et non l'enfant `/CertSrv/mscep`) → **CAWE**.
  • Pas d'applications IIS de forme ADCS → **CDP** (le repli générique IIS / hôte web).

Les hôtes multi-rôles obtiennent toutes les correspondances dans l'ordre de priorité. L'attribution automatique mono-rôle sélectionne la première correspondance (NDES gagne sur CEWS qui gagne sur CEPS qui gagne sur CAWE qui gagne sur CDP).

## Garde MGMT sur Server Core
Les hôtes Server Core n'ont pas d'interface graphique Server Manager / consoles MMC / frontal Windows Admin Center — l'outillage RSAT sur Core sert à l'automatisation PowerShell sans tête, pas à l'administration interactive de poste de saut. Lordalin lit `HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\InstallationType` : lorsque la valeur est `Server Core`, la présence de fonctionnalité RSAT-* n'ajoute **pas** MGMT à la liste des rôles. Cela évite le faux étiquetage ""MGMT"" sur les hôtes Server Core dont le but réel est tout autre (typiquement BD).

## Détection automatique BD
Lordalin sonde les moteurs de base de données installés et ajoute **BD** à la liste des rôles lorsque l'un des éléments suivants est trouvé :
  • `HKLM\SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL` → SQL Server.
  • `HKLM\SOFTWARE\MySQL AB\` ou `HKLM\SOFTWARE\MariaDB\` → MySQL / MariaDB.
  • `HKLM\SOFTWARE\PostgreSQL\Installations\` → PostgreSQL.

Les variantes WOW6432Node sont également vérifiées. Le nom de moteur détecté est enregistré dans le journal verbeux (`DB engine detected = <moteur>`) à des fins de diagnostic mais l'étiquette de rôle elle-même est simplement `BD`. Le rôle BD détecté automatiquement est persistant — comme HV, les rebalayages autoritaires ultérieurs ne supprimeront jamais silencieusement une étiquette BD, donc un hôte de base de données qui est ensuite reclassé n'est pas silencieusement retiré de l'inventaire.

## Vérifier ce que la sonde a vu
Ouvrez le journal verbeux (Paramètres → Journaux) après avoir appuyé sur Détecter les rôles. Les lignes par hôte révèlent quelle couche de détection a réussi :
  • `DetectAllRolesViaPowerShell [<hôte>] : DB engine detected = SQL Server (serverCore=True)` — hôte BD sur Server Core.
  • `DetectAdcsRolesFromIis [<hôte>] : appPools=N apps=M roles=[NDES,CEWS]` — introspection IIS réussie.
  • Ligne vide / manquante → la sonde n'a pas pu atteindre l'hôte (pare-feu, DNS, identifiants) — voir Dépannage → Registre distant / WinRM.",

"Post-Quantum Roadmap Document" => @"# Document de feuille de route post-quantique
Documentation → Guides PKI → Feuille de route post-quantique génère un plan de migration déployable pour faire passer la PKI locale à la cryptographie post-quantique normalisée par le NIST. Le document est construit à la volée à partir de l'inventaire Lordalin + des données d'évaluation actuelles afin qu'il reflète l'environnement en direct au moment de la génération.

## Sections
  • **Section 1 — Inventaire cryptographique actuel.** Profil algorithmique par modèle : taille de clé, algorithme de hachage, EKU et colonne **Certs actifs** (requête `certutil -view -restrict Disposition=20` en direct par AC lorsqu'un balayage AC a été exécuté).
  • **Section 2 — Évaluation du risque quantique.** Tableau d'exposition à l'algorithme de Shor algorithme par algorithme avec les remplacements recommandés (ML-KEM, ML-DSA, SLH-DSA).
  • **Section 3 — Standards post-quantiques NIST (2024).** Référence FIPS 203 / 204 / 205 avec URL de citation.
  • **Section 4 — Feuille de route de migration.** Plan en quatre phases (Inventaire et évaluation → Pilote → Migration en production → Décommissionnement des algorithmes classiques) avec listes de tâches par phase.
  • **Section 5 — Recommandations spécifiques à l'environnement.** Met en évidence les modèles à longue validité (> 1 an) et les modèles avec des tailles de clé inférieures à 2048 ; les priorise pour la planification de la migration PQ.
  • **Section 5.5 — Modèles à émission manuelle (selon les attributs AD).** Liste chaque modèle publié dont les attributs AD le marquent comme nécessitant une émission manuelle :
    – Bit `0x02` de `msPKI-Enrollment-Flag` (CT_FLAG_PEND_ALL_REQUESTS — approbation du responsable), ou
    – `msPKI-RA-Signature > 0` (contre-signature AE / agent d'inscription requise).
    Chaque ligne nomme le déclencheur (Approbation responsable / Sig. AE / les deux), Validité, Taille de clé et nombre de certificats actifs. Les certificats émis à partir de ces modèles **ne peuvent pas se renouveler automatiquement** lors d'une migration PQ — chaque renouvellement est touché par l'opérateur. Priorisez-les dans la planification de l'agilité cryptographique.
  • **Section 6 — Certificats nécessitant un renouvellement manuel (modèles avec notifications d'expiration).** Liste organisée par l'opérateur à partir d'Opérations → Certs EoL. Complémentaire à la Section 5.5 : la Section 5.5 est la portée d'émission manuelle définie par AD ; la Section 6 est ce que l'opérateur suit activement pour les notifications d'expiration.

## Régénérer le document
Documentation → Guides PKI → Feuille de route post-quantique → **Générer** (ou clic droit → Générer). Chaque génération lit l'inventaire actuel, donc une nouvelle exécution après un changement de modèle met à jour le document. Les versions EN + FR sont disponibles ; sélectionnez la langue active via Paramètres → Application.",

"Weekly Tasks" => @"# Tâches hebdomadaires de maintenance ADCS
Tâches recommandées à exécuter chaque semaine pour maintenir l'état et la sécurité de votre infrastructure ADCS.
Référence : Guide de conception PKI Microsoft — https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/pki-design-guide

---

## 1. Examiner les demandes de certificat en attente
S'assurer qu'aucune demande ne stagne en attente d'approbation.
Constat technique : Les demandes en attente non examinées peuvent s'accumuler et créer des retards qui retardent la livraison légitime du service. Les demandes bloquées peuvent indiquer un modèle mal configuré, un demandeur non autorisé ou un problème de contrôle d'accès nécessitant une enquête.
Sommaire exécutif : Les demandes de certificat en attente non examinées chaque semaine peuvent indiquer une défaillance dans le processus de gestion du cycle de vie des certificats. Les retards d'approbation ou de refus peuvent causer des interruptions de service et réduire la capacité de l'organisation à répondre rapidement aux demandes non autorisées.
Références :
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/manage-certificates
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/certificate-services-administration

---

## 2. Vérifier le calendrier de publication des CRL
Confirmer que les CRL Base et Delta sont publiées dans les délais et dans leur période de validité.
Constat technique : Une CRL qui approche ou a dépassé son horodatage NextUpdate rend le service de révocation indisponible. Les clients qui effectuent des vérifications de révocation basées sur CRL échoueront ou retomberont en modes permissifs, acceptant potentiellement des certificats qui devraient être révoqués.
Sommaire exécutif : Les listes de révocation de certificats sont un composant critique de l'infrastructure de confiance PKI. Les CRL non publiées dans les délais peuvent causer des échecs d'authentification sur tous les systèmes relais (serveurs web, passerelles VPN, ouverture de session par carte à puce) et peuvent permettre l'acceptation de certificats révoqués comme valides.
Références :
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/crl-management
• NIST SP 800-57 partie 1 rév. 5 — Gestion des clés

---

## 3. Examiner les journaux d'événements AC pour les erreurs
Vérifier les journaux d'événements Sécurité et Application sur tous les serveurs AC pour détecter les erreurs liées à ADCS (ID d'événements 4886-4898, 100, 52).
Constat technique : Les erreurs dans les journaux d'événements AC indiquent des problèmes opérationnels tels que des demandes de certificat échouées, des changements de configuration ou des interruptions de service. Les erreurs non examinées laissent les problèmes s'aggraver et peuvent masquer un incident de sécurité.
Sommaire exécutif : L'examen régulier des journaux d'événements AC est un contrôle opérationnel essentiel. Les erreurs non détectées sur les serveurs AC peuvent entraîner des pannes prolongées, des incidents de sécurité passant inaperçus et des lacunes de conformité dans les pistes d'audit.
Références :
• https://learn.microsoft.com/en-us/windows/security/threat-protection/auditing/event-4886
• https://learn.microsoft.com/en-us/windows/security/threat-protection/auditing/event-4887

---

## 4. Examiner les demandes échouées et refusées
Inspecter la file d'attente des demandes échouées/refusées sur chaque AC et supprimer les entrées obsolètes qui ne sont plus nécessaires.
Constat technique : L'accumulation de demandes échouées ou refusées dans la base de données AC augmente la taille de la base, peut dégrader la performance des requêtes AC et peut masquer des modèles de demandes non autorisées ou mal configurées répétées qui justifient une enquête.
Sommaire exécutif : Le nettoyage régulier des demandes de certificat échouées et refusées est une bonne pratique d'entretien qui maintient la performance de la base de données AC et soutient un examen d'audit efficace. Des modèles inhabituels de demandes échouées peuvent indiquer une tentative d'inscription par force brute ou une application mal configurée.
Références :
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/manage-certificates

---

## 5. Valider les résultats du Moniteur d'état
Exécuter le rafraîchissement Opérations → Moniteur d'état et examiner tous les constats, en particulier les éléments à statut jaune ou rouge.
Constat technique : Les indicateurs d'état pour le service AC, la validité des CRL, l'expiration du certificat de signature OCSP et l'accessibilité AIA/CDP peuvent changer entre les vérifications planifiées. Un examen hebdomadaire garantit que les problèmes émergents sont détectés avant qu'ils ne causent des échecs côté client.
Sommaire exécutif : L'examen hebdomadaire proactif du tableau de bord d'état PKI garantit que la dégradation de l'infrastructure — CRL en expiration, points de distribution inaccessibles, interruptions du service AC — est identifiée et corrigée avant qu'elle n'affecte les utilisateurs finaux et les systèmes relais.",

"Monthly Tasks" => @"# Tâches mensuelles de maintenance ADCS
Tâches recommandées à exécuter chaque mois pour maintenir la posture de sécurité, vérifier l'intégrité et planifier les changements à venir.
Référence : Guide de conception PKI Microsoft — https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/pki-design-guide

---

## 1. Auditer les appartenances aux groupes PKI
Examiner l'appartenance de tous les groupes ayant une autorité PKI déléguée (Gestionnaires de certificats, Administrateurs PKI, Éditeurs de modèles).
Constat technique : Les appartenances de groupe non autorisées ou obsolètes accordent des privilèges excessifs sur la PKI. Un ancien employé ou contractuel dont le compte demeure dans un groupe Gestionnaire de certificats conserve la capacité d'approuver ou de refuser les demandes de certificat — un risque significatif de menace interne.
Sommaire exécutif : L'appartenance aux groupes PKI devrait être auditée mensuellement pour s'assurer que seul le personnel actuellement autorisé conserve l'accès délégué aux opérations PKI. Les membres de groupe non autorisés représentent un risque matériel pour la confidentialité et l'intégrité de l'infrastructure PKI.
Références :
• Référentiel CIS Microsoft Windows Server
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/certificate-services-administration

---

## 2. Examiner la sécurité des modèles de certificat (vérifications ESC)
Exécuter la vue Évaluation → Modèles de certificat et examiner tous les modèles présentant des indicateurs de sécurité d'avertissement ou critiques.
Constat technique : Les modèles de certificat avec des indicateurs d'inscription mal configurés (sujet fourni par l'inscrit, aucune approbation du responsable, autorisations d'inscription larges) exposent l'environnement à des attaques d'élévation de privilèges (ESC1-ESC8). Ces configurations peuvent être introduites lors des changements normaux du cycle de vie des modèles et doivent être examinées régulièrement.
Sommaire exécutif : Les mauvaises configurations de modèles de certificat figurent parmi les vecteurs d'attaque les plus exploités dans les environnements Active Directory. L'examen mensuel des constats de sécurité des modèles garantit que les modèles nouvellement introduits ou modifiés n'introduisent pas de chemins d'élévation de privilèges permettant à un attaquant d'obtenir des certificats usurpant l'identité de comptes privilégiés.
Références :
• https://specterops.io/assets/resources/Certified_Pre-Owned.pdf
• https://posts.specterops.io/certified-pre-owned-d95910965cd2
• https://github.com/ly4k/Certipy

---

## 3. Vérifier l'intégrité des sauvegardes
Confirmer que les sauvegardes AC se sont terminées avec succès en examinant le journal d'événements Application Windows pour les événements de sauvegarde ESENT et CertSvc.
Constat technique : Une stratégie de sauvegarde non vérifiée crée une lacune de reprise. Si la base de données AC est corrompue ou perdue et que les sauvegardes sont invalides, les certificats émis depuis la dernière sauvegarde valide ne peuvent être récupérés, et l'AC peut nécessiter une reconstruction complète — résultant en tous les certificats émis devenant non approuvés.
Sommaire exécutif : Les sauvegardes de base de données AC sont le principal mécanisme de reprise pour l'infrastructure PKI. La vérification mensuelle de l'achèvement et de l'intégrité des tâches de sauvegarde est requise pour garantir que les objectifs de délai de reprise peuvent être atteints en cas de catastrophe ou d'incident de rançongiciel affectant le serveur AC.
Références :
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/backup-and-restore-the-certification-authority
• NIST SP 800-57 partie 1 rév. 5 — Gestion des clés

---

## 4. Examiner les journaux d'audit pour détecter les anomalies
Interroger le journal d'audit Lordalin et le journal d'événements Sécurité AC pour détecter des schémas inattendus (activité hors heures de bureau, volumes d'émission inhabituels, changements de configuration).
Constat technique : Les journaux d'audit non examinés régulièrement ne fournissent aucune valeur de contrôle détective. Les attaquants qui émettent des certificats sous des identifiants compromis laissent une piste d'audit claire qui n'est exploitable que si les journaux sont examinés.
Sommaire exécutif : L'examen mensuel des journaux d'audit est un contrôle détectif clé pour l'infrastructure PKI. Des schémas inhabituels — certificats émis hors heures ouvrables, changements de configuration inattendus, échecs PIN répétés — peuvent indiquer un incident de sécurité ou un accès non autorisé nécessitant une enquête immédiate.
Références :
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/configure-audit-policy-for-adcs

---

## 5. Examiner les dates d'expiration des certificats AC
Vérifier la date d'expiration du propre certificat de chaque AC et planifier les renouvellements bien à l'avance.
Constat technique : Un certificat AC qui expire rend simultanément non approuvés l'AC entière et tous les certificats qu'elle a émis. Les renouvellements de certificat AC nécessitent une planification soignée : le nouveau certificat AC doit être distribué à toutes les parties relais avant l'expiration de l'ancien, et une période de transition est requise pour que les certificats d'entité finale nouvellement émis référencent la nouvelle AC.
Sommaire exécutif : L'expiration d'un certificat AC est un événement catastrophique qui invalide simultanément tous les certificats de la chaîne d'émission. La surveillance mensuelle des dates d'expiration des certificats AC et la planification proactive du renouvellement — typiquement 6 à 12 mois avant l'expiration — sont essentielles pour prévenir les pannes PKI non planifiées.
Références :
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/renew-a-ca-certificate
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/ca-certificate-renewal

---

## 6. Examiner les certificats en fin de vie
Exécuter Opérations → Certs EoL et examiner les certificats approchant leur date d'expiration. Envoyer des rappels de renouvellement aux propriétaires de certificats.
Constat technique : Les certificats expirés sur les services de production causent des pannes immédiates. Les certificats d'entité finale avec de courtes périodes de validité peuvent expirer plus fréquemment que les administrateurs ne s'y attendent, en particulier pour les comptes de service, serveurs web et points d'extrémité VPN.
Sommaire exécutif : L'examen mensuel proactif des certificats proches de l'expiration permet d'envoyer des notifications de renouvellement aux propriétaires de systèmes avant que les pannes ne surviennent. Les certificats qui expirent sans remplacement causent des interruptions de service qui sont souvent plus perturbatrices et longues à résoudre qu'un renouvellement planifié.",

"Other Tasks" => @"# Autres tâches de maintenance ADCS périodiques
Tâches recommandées à exécuter à une fréquence moindre ou pilotée par événement pour maintenir l'état et la sécurité PKI à long terme.
Référence : Guide de conception PKI Microsoft — https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/pki-design-guide

---

## 1. Annuel — Vérification de santé de la racine AC (Racine hors ligne)
Allumer l'AC racine hors ligne, vérifier son certificat, publier des CRL mises à jour au point de distribution, et l'éteindre à nouveau.
Constat technique : Une AC racine hors ligne qui n'est pas allumée et entretenue périodiquement peut développer des défaillances matérielles, des retards de mise à jour du SE ou des CRL expirées qui ne sont pas détectés jusqu'à ce qu'une urgence exige que l'AC racine signe un certificat AC subordonné. À ce moment-là, la fenêtre de récupération peut être inadéquate.
Sommaire exécutif : L'AC racine hors ligne est l'ancre de confiance de toute la hiérarchie PKI. Les vérifications annuelles de santé — vérifier le service AC, publier une nouvelle CRL et confirmer l'intégrité des sauvegardes — garantissent que l'AC racine est opérationnelle et prête à remplir son rôle si une AC subordonnée doit être remplacée ou renouvelée.
Références :
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/pki-design-guide
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/offline-ca-maintenance

---

## 2. Annuel — Test de reprise après sinistre
Effectuer une restauration test documentée de la base de données AC à partir d'une sauvegarde dans un environnement hors production. Vérifier que l'AC restaurée est fonctionnelle.
Constat technique : Une sauvegarde non testée est indiscernable d'aucune sauvegarde lorsqu'un véritable sinistre survient. Les restaurations de base de données AC impliquent des procédures au niveau du moteur ESENT qui peuvent échouer en raison de différences de version, de fichiers manquants ou de corruption de fichiers journaux — problèmes qui ne sont découverts que lors d'une tentative de restauration réelle.
Sommaire exécutif : Les tests annuels de reprise après sinistre pour la base de données AC fournissent une preuve documentée que la procédure de récupération fonctionne et que l'objectif de délai de reprise (RTO) de l'organisation pour l'infrastructure PKI est réalisable. Les procédures de récupération non testées constituent une lacune de conformité et un risque opérationnel.
Références :
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/backup-and-restore-the-certification-authority
• NIST SP 800-57, ISO 22301

---

## 3. Semestriel — Examiner et mettre à jour les modèles de certificat
Auditer tous les modèles de certificat publiés par rapport aux exigences organisationnelles actuelles. Archiver les modèles qui ne sont plus utilisés.
Constat technique : Au fil du temps, les modèles de certificat accumulent de la dette de configuration : les périodes de validité peuvent être plus longues que ce que la politique actuelle permet, les EKU peuvent ne plus être appropriés, ou les autorisations d'inscription peuvent s'être étendues au-delà de la portée prévue. Les modèles inutilisés publiés sur les AC demeurent inscriptibles et représentent une surface d'attaque inutile.
Constat technique : L'examen périodique des modèles aligné sur la politique de sécurité organisationnelle garantit que les modèles reflètent les exigences actuelles, respectent les politiques de durée de vie des certificats et n'exposent pas de surface d'attaque d'inscription inutile.
Sommaire exécutif : La gestion du cycle de vie des modèles de certificat — examen, mise à jour et retrait — est un contrôle de gouvernance PKI fondamental. Les modèles qui ne sont pas examinés périodiquement peuvent développer une dérive de configuration qui viole la politique de sécurité organisationnelle ou introduit des risques d'élévation de privilèges.
Références :
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/manage-certificate-templates
• https://specterops.io/assets/resources/Certified_Pre-Owned.pdf

---

## 4. Semestriel — Valider l'accessibilité des URL CDP et AIA
Confirmer que tous les points de distribution CRL et URL d'accès aux informations d'autorité sont accessibles depuis tous les segments réseau qui s'appuient sur la PKI.
Constat technique : Les URL CDP et AIA qui ne sont testées que depuis le segment réseau du serveur AC peuvent être inaccessibles depuis les bureaux distants, charges de travail infonuagiques ou réseaux partenaires. Les clients qui ne peuvent atteindre un CDP peuvent échouer aux vérifications de révocation ou retomber silencieusement en mode permissif selon la configuration de l'application.
Sommaire exécutif : Les points de distribution CRL et URL d'accès aux informations d'autorité doivent être accessibles depuis chaque zone réseau qui s'appuie sur la PKI pour l'authentification ou le chiffrement. La validation semestrielle de l'accessibilité depuis plusieurs segments réseau garantit que la validation des certificats fonctionne de manière cohérente dans toute l'organisation.
Références :
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/crl-management
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/configure-certificate-revocation

---

## 5. Sur demande — Examen du magasin NTAuth
Vérifier que le magasin de certificats NTAuth dans Active Directory contient uniquement les certificats AC des AC autorisées à émettre des certificats d'ouverture de session par carte à puce et d'authentification client.
Constat technique : Le magasin NTAuth est une ancre de confiance critique pour l'authentification de domaine. Un certificat AC non autorisé ou malveillant dans le magasin NTAuth accorde à cette AC la capacité d'émettre des certificats que Windows acceptera pour l'ouverture de session de domaine — une compromission complète de la confiance PKI.
Sommaire exécutif : Le magasin de certificats NTAuth devrait être examiné chaque fois qu'un certificat AC est ajouté ou retiré de l'environnement, et au moins semestriellement. Un certificat non autorisé dans NTAuth permet à un attaquant ayant un accès physique ou logique à cette AC d'émettre des certificats approuvés pour l'authentification Active Directory.
Références :
• https://learn.microsoft.com/en-us/windows/security/threat-protection/auditing/event-4895
• https://specterops.io/assets/resources/Certified_Pre-Owned.pdf

---

## 6. Sur demande — Nettoyage des OID orphelins
Examiner le conteneur OID dans Active Directory et supprimer tout OID non référencé par un modèle de certificat actif.
Constat technique : Les OID orphelins dans CN=OID,CN=Public Key Services,CN=Services,CN=Configuration s'accumulent à partir de modèles supprimés ou renommés. Bien que les OID orphelins ne soient pas directement exploitables, ils augmentent la complexité de la configuration PKI et peuvent causer de la confusion lors d'enquêtes sur incidents ou d'audits de modèles.
Sommaire exécutif : Le nettoyage périodique du conteneur OID dans Active Directory réduit le bruit de configuration et garantit que l'espace de noms OID reflète fidèlement l'inventaire actuel des modèles. Les OID orphelins qui persistent indéfiniment sont un indicateur de faible gravité d'une gestion de cycle de vie PKI inadéquate.
Références :
• https://learn.microsoft.com/en-us/windows-server/identity/ad-cs/manage-certificate-templates",

"Certificate Issuance & Governance" => @"# Émission de certificats et gouvernance
Gestion du cycle de vie des certificats — Processus de demande et d'approbation

Version : 1.0     Classification : Usage interne uniquement
Responsables : Équipe Sécurité • Gestionnaires de certificats PKI

## Objectif
Ce document définit le processus de bout en bout pour demander, examiner, approuver et émettre des certificats numériques au sein de l'organisation. Il établit des responsabilités claires pour chaque équipe impliquée et garantit que tous les certificats émis sont correctement autorisés, configurés et traçables jusqu'à une demande de service approuvée.

## Rôles et responsabilités

• Demandeur de certificat
  - L'équipe applicative, le propriétaire de serveur ou l'administrateur système qui a besoin d'un certificat. Responsable de soumettre une demande de service complète et précise et de créer la demande de signature de certificat (CSR) conformément à la procédure documentée.

• Équipe Sécurité
  - Examine toutes les demandes de certificat pour la légitimité, valide que le système et les noms DNS sont autorisés, confirme la sélection appropriée du modèle, et approuve ou refuse la demande. Escalade les demandes de clé privée exportable (PKE) pour un examen supplémentaire.

• Gestionnaire de certificats PKI
  - Reçoit les demandes de service approuvées, valide la CSR par rapport au ticket approuvé, vérifie la résolution DNS via Lordalin, confirme que le numéro de ticket est présent dans la CSR, et émet ou rejette le certificat. Envoie une notification de résultat à l'adresse courriel du groupe responsable.

## Étape 1 — Soumettre une demande de service (Demandeur)
Lorsqu'un certificat est requis, le demandeur initie le processus en soumettant une demande de service via le système de gestion des tickets de l'organisation (p. ex. ServiceNow ou Remedy). La demande doit être complète avant la soumission — les demandes incomplètes seront refusées.

Informations requises :
  • Modèle de certificat — sélectionner l'un des modèles approuvés proposés dans le formulaire de demande
  • Nom de système — le nom d'hôte ou de serveur pleinement qualifié auquel le certificat sera lié
  • Noms alternatifs du sujet DNS (SAN) — tous les noms DNS qui doivent être inclus sur le certificat
  • Adresse courriel de groupe — la liste de distribution ou boîte aux lettres partagée pour l'équipe responsable du système cible

⚠ Vérifier deux fois tous les SAN DNS avant de soumettre. Les erreurs exigent le refus et la resoumission depuis le début.

## Modèles de certificat approuvés
| Modèle | Notes |
|--------|-------|
| Web Server | Modèle standard pour les serveurs web publics. La clé privée n'est pas exportable. |
| Web Server — 1 an | À utiliser lorsqu'une période de validité plus courte est requise par la politique ou un tiers. |
| Web Server — PKE | Clé privée exportable. Nécessite une justification explicite et un examen supplémentaire de l'équipe Sécurité. |
| Member Server | Pour les serveurs internes et services qui ne sont pas accessibles depuis l'extérieur. |

## Étape 2 — Examen et approbation de l'équipe Sécurité
Toutes les demandes de service sont acheminées à l'équipe Sécurité pour examen. L'équipe Sécurité est la porte organisationnelle qui garantit que seuls des certificats légitimes et correctement configurés sont émis par la PKI interne.

Liste de contrôle d'examen :
  • Vérification du système — confirmer que le système nommé existe dans l'inventaire d'infrastructure de l'organisation
  • Autorisation des noms DNS — vérifier que chaque SAN DNS répertorié dans la demande est un nom d'hôte organisationnel légitime
  • Validation du modèle — confirmer que le modèle sélectionné est approprié pour le type de système et l'usage prévu
  • Justification PKE (si applicable) — si le modèle PKE a été sélectionné, mener une conversation distincte avec le demandeur pour confirmer qu'une clé privée exportable est véritablement requise

Résultat :
  • Approuvé — le ticket passe au statut approuvé. Une demande de service est envoyée à l'équipe Gestionnaires de certificats PKI.
  • Refusé — le ticket est refusé avec une explication écrite. Le demandeur doit ouvrir une nouvelle demande.

ℹ L'équipe Sécurité devrait viser à compléter les examens dans un jour ouvrable. Les demandes PKE peuvent nécessiter plus de temps pour l'examen de la justification.

## Étape 3 — Créer la demande de signature de certificat (Demandeur)
Une fois que le demandeur reçoit la notification que sa demande de service a été approuvée, il peut procéder à la création de la CSR en stricte conformité avec la procédure de création de CSR documentée de l'organisation.

Exigence critique — inclure le numéro de ticket :
Le numéro de ticket de la demande de service approuvée doit être intégré dans la CSR. Placer le numéro de ticket dans le champ Sujet de la demande en utilisant l'attribut OU (Unité organisationnelle), ou le champ Sujet désigné par l'organisation. C'est le mécanisme principal par lequel le Gestionnaire de certificats PKI lie la CSR sur l'AC au ticket approuvé.

⚠ Une CSR soumise sans le numéro de ticket approuvé sera rejetée. Le demandeur devra générer une nouvelle CSR et la resoumettre.

## Étape 4 — Soumettre la CSR à l'autorité de certification (Demandeur)
Avec la CSR préparée, le demandeur la soumet à l'autorité de certification (AC) en suivant la procédure standard de soumission. L'équipe Gestionnaires de certificats PKI sera notifiée qu'une CSR en attente nécessite un examen.

## Étape 5 — Validation et émission du certificat (Gestionnaire de certificats PKI)
Lorsque la CSR arrive sur l'AC, le Gestionnaire de certificats PKI effectue les vérifications de validation avant l'émission du certificat.

Liste de contrôle de validation :
  • Alignement des champs — confirmer que le Nom commun, les SAN et tous les champs Sujet dans la CSR correspondent aux valeurs approuvées dans la demande de service
  • Résolution DNS via Lordalin — utiliser la validation Lordalin pour confirmer que chaque nom DNS se résout au système correct
  • Présence du numéro de ticket — vérifier que le numéro de ticket approuvé est présent dans le champ désigné de la CSR

Résultat :
  • Certificat émis — toutes les vérifications passent. Le Gestionnaire de certificats PKI envoie une notification à l'adresse courriel du groupe.
  • Certificat rejeté — une ou plusieurs vérifications échouent. Le Gestionnaire de certificats PKI rejette et notifie avec la raison.

## Diagramme — Processus de demande et d'approbation de certificat
ℹ Le diagramme à couloirs complet est rendu sous ce texte sous forme de flux interactif montrant le processus à travers trois couloirs : Demandeur, équipe Sécurité et Gestionnaire de certificats PKI.

## Référence rapide — Points de décision
| Point de décision | Responsable | En cas d'échec |
|-------------------|-------------|----------------|
| Demande complète et précise ? | Demandeur | Corriger les erreurs et resoumettre un nouveau ticket |
| Système existe et noms DNS autorisés ? | Équipe Sécurité | Refuser le ticket avec explication |
| PKE justifié ? | Équipe Sécurité | Refuser ou demander une justification supplémentaire |
| Champs CSR correspondent au ticket approuvé ? | Gestionnaire PKI | Rejeter la CSR — le demandeur doit corriger et resoumettre |
| Noms DNS résolvent correctement (Lordalin) ? | Gestionnaire PKI | Rejeter la CSR — le demandeur doit investiguer le DNS |
| N° de ticket présent dans la CSR ? | Gestionnaire PKI | Rejeter la CSR — le demandeur doit régénérer la CSR |

## Intégration Lordalin
Lordalin soutient ce processus à plusieurs étapes :
  • Vue Demandes en attente : affiche toutes les CSR en attente d'approbation. Le numéro de ticket (champ OU) est extrait et affiché dans une colonne dédiée pour que les Gestionnaires de certificats PKI puissent associer CSR au ticket approuvé en un coup d'œil.
  • Recherche de certificats : valide les certificats émis par rapport à la résolution DNS. Un filtre Nom DNS confirme que les SAN se résolvent aux systèmes attendus.
  • Journal d'audit : chaque émission, rejet et révocation est enregistré avec l'acteur, l'horodatage, le numéro de ticket et le nom AC — fournissant une piste d'audit complète de la demande à la livraison.
  • Configuration du champ de gestion des changements : Paramètres → Paramètres d'application → Intégration de la gestion des changements → Champ Sujet permet à l'organisation de sélectionner quel attribut Sujet porte le numéro de ticket (OU, O, L, ST, C, E ou DC).

## Valider le connecteur ACME
Lordalin peut exposer un point de terminaison ACME RFC 8555 (le service Windows LordalinAcmeConnector) afin que les clients Linux, réseau et DevOps s'inscrivent automatiquement auprès de votre AC interne. Après l'avoir provisionné (Paramètres → Émission de certificats et gouvernance → Configurer ACME), validez le déploiement avant de vous y fier.

Avant de tester :
  • L'installation doit être pleinement sous licence — en mode essai ou expiré, le connecteur renvoie HTTP 503 sur chaque route ACME.
  • Les Domaines autorisés doivent inclure votre FQDN de test (défini lors de Configurer ACME, avec le port de l'annuaire, l'empreinte TLS du point de terminaison, le modèle d'émission et les AC candidates).
  • Le mode restreint (par défaut) exige une liaison de compte externe (EAB) — générez-en une sous Opérations → Clients ACME et copiez son key-id et sa clé HMAC (affichés une seule fois).
  • Le FQDN de test se résout (enregistrement DNS A) vers l'hôte qui répond au défi http-01, et le port TCP 80 entrant de cet hôte est joignable depuis le connecteur.

Vérification rapide de joignabilité, depuis un client qui atteint le connecteur :
  • curl -k https://<hote-connecteur>:8443/healthz   → licensed=true
  • curl -k https://<hote-connecteur>:8443/directory → liste newAccount, newOrder, revokeCert, keyChange
licensed=false ou HTTP 503 signifie que la barrière de licence est fermée — activez d'abord le produit.

Valider avec un client réel (tout client RFC 8555 ; certbot en exemple) :
  • Faire confiance au TLS du point de terminaison : export REQUESTS_CA_BUNDLE=/chemin/vers/racine-interne.pem
  • certbot certonly --standalone --server https://<hote-connecteur>:8443/directory --eab-kid <KID> --eab-hmac-key <HMAC> -d test01.<votre-domaine> --agree-tos -m pki-ops@<votre-domaine> --no-eff-email
Une exécution réussie prouve la liaison de compte (EAB), l'autorisation du domaine (http-01), l'émission via ADCS et la livraison de la chaîne. acme.sh fonctionne de la même façon.

Harnais de conformité complet : BrivaRia fournit un client de test RFC 8555 autonome (acme_interop.py, dans le dossier interop du connecteur) qui exerce aussi ce que certbot et acme.sh ne peuvent atteindre — le renouvellement de clé de compte (keyChange) et la révocation signée par la clé du certificat — et indique RÉUSSITE ou ÉCHEC pour toute la matrice en une exécution :
  • python3 acme_interop.py --directory https://<hote-connecteur>:8443/directory --domain test01.<votre-domaine> --eab-kid <KID> --eab-hmac-key <HMAC> --cafile racine-interne.pem
Attendu, tout en RÉUSSITE : newAccount+EAB → émission → révocation (clé de compte) → keyChange → réémission → révocation (clé du certificat).

Vérifier le résultat :
  • Le journal du connecteur %ProgramData%\BrkrOps\Lordalin\Logs\acme-connector.log affiche les numéros de série émis et révoqués et le renouvellement de la clé de compte.
  • La provenance d'émission (enregistrée à chaque émission, jamais injectée dans le certificat) porte le compte, les noms validés, l'AC émettrice et — en cas de liaison EAB — le ticket de changement issu du justificatif client.
  • ADCS : le certificat émis apparaît dans la base de données de l'AC ; les numéros de série révoqués apparaissent dans la prochaine CRL.

ℹ Problèmes fréquents au premier essai : 503 sur tous les appels ACME = pas sous licence ; externalAccountRequired = fournir le key-id/la clé HMAC EAB ; rejectedIdentifier = FQDN absent des Domaines autorisés (caractères génériques/IP interdits) ; échec d'autorisation = le connecteur n'a pas pu récupérer http://<fqdn>/.well-known/acme-challenge/... sur le port 80 (DNS, pare-feu, ou répondeur non démarré).",

"gMSA Service Account" => @"# Compte de service géré par groupe (gMSA)

Lordalin recommande l'utilisation d'un compte de service géré par groupe (gMSA) comme identité de service pour se connecter aux bases de données externes et pour les services en arrière-plan de Lordalin tels que la synchronisation de base de données AC.

## Pourquoi utiliser un gMSA ?

• **Aucune gestion de mot de passe** — Active Directory effectue automatiquement la rotation du mot de passe gMSA tous les 30 jours. Il n'y a aucun identifiant à stocker, faire pivoter ou risquer d'exposer.
• **Authentification Kerberos** — gMSA utilise les tickets Kerberos natifs Windows, éliminant les mots de passe SQL des fichiers de configuration, entrées de registre et de la mémoire.
• **Moindre privilège** — Un gMSA dédié peut être limité aux seuls serveurs et ressources dont Lordalin a besoin, sans partager d'identifiants avec d'autres services ou utilisateurs.
• **Piste d'audit** — Tous les accès à la base de données et aux AC sont attribués à un compte AD nommé, et non à un service générique ou au système local. Cela simplifie la conformité et les enquêtes médico-légales.
• **Élimine le risque de vol d'identifiants** — Contrairement aux comptes de service standard, les mots de passe gMSA ne peuvent être extraits par des administrateurs ou attaquants ayant un accès local car le mot de passe n'est jamais exposé sous une forme récupérable.
• **Identité cohérente** — Le même gMSA est utilisé à la fois pour la connexion à la base de données SQL Server et pour le service en arrière-plan de synchronisation AC, garantissant une identité unique et traçable à travers toutes les opérations Lordalin.

## Prérequis

• Niveau fonctionnel de domaine Active Directory : Windows Server 2012 ou ultérieur
• Une clé racine KDS doit exister dans le domaine (requise pour la génération de mots de passe gMSA)
• Le service de distribution de clés Microsoft doit s'exécuter sur au moins un contrôleur de domaine

## Étape 1 — Créer la clé racine KDS (si elle n'est pas déjà présente)

Exécuter sur un contrôleur de domaine (Administrateur de domaine) :

  # Vérifier si une clé racine KDS existe :
  Get-KdsRootKey

  # Si vide, en créer une (prend effet après 10 heures pour la réplication) :
  Add-KdsRootKey -EffectiveImmediately

  # Pour les environnements de labo / test uniquement — éviter l'attente de 10 heures :
  Add-KdsRootKey -EffectiveTime ((Get-Date).AddHours(-10))


## Étape 2 — Créer le gMSA

  $name    = 'gMSA-Lordalin'
  $dns     = 'gMSA-Lordalin.example.com'
  $servers = @('LORDALIN-SVR$', 'SQLDB-SVR$')   # comptes d'ordinateur autorisés à récupérer le mot de passe

  New-ADServiceAccount -Name $name ``
      -DNSHostName $dns ``
      -PrincipalsAllowedToRetrieveManagedPassword $servers ``
      -Enabled $true

ℹ Remplacez LORDALIN-SVR$ et SQLDB-SVR$ par les comptes d'ordinateur réels de votre serveur Lordalin et SQL Server. Les deux machines doivent être listées car les deux doivent s'authentifier comme le gMSA.


## Étape 3 — Vérifier le gMSA sur chaque serveur (facultatif)

Vous pouvez facultativement vérifier que chaque serveur peut récupérer le mot de passe gMSA. Cela nécessite le module RSAT-AD-PowerShell :

  # Installer les outils PowerShell AD RSAT (s'ils ne sont pas déjà présents) :
  Install-WindowsFeature RSAT-AD-PowerShell

  # Tester que le serveur peut récupérer le mot de passe gMSA :
  Test-ADServiceAccount -Identity gMSA-Lordalin
  # Devrait retourner True

ℹ Le serveur de gestion Lordalin a typiquement déjà les outils RSAT installés. Si vous exécutez cela sur le serveur de base de données, envisagez de retirer RSAT-AD-PowerShell par la suite pour garder la surface d'attaque minimale :

  Remove-WindowsFeature RSAT-AD-PowerShell


## Étape 4 — Accorder « Ouvrir une session en tant que service » sur le serveur Lordalin

Requis lorsque le service en arrière-plan de synchronisation de base de données AC est activé :

  # Ouvrir Stratégie de sécurité locale (secpol.msc) sur le serveur Lordalin
  # Naviguer vers : Stratégies locales → Attribution des droits utilisateur → Ouvrir une session en tant que service
  # Ajouter : EXAMPLE\gMSA-Lordalin$

Ou via PowerShell (secedit) :

  secedit /export /cfg C:\Temp\secpol.cfg
  # Éditer C:\Temp\secpol.cfg — ajouter EXAMPLE\gMSA-Lordalin$ à la ligne SeServiceLogonRight
  secedit /configure /db C:\Temp\secedit.sdb /cfg C:\Temp\secpol.cfg /areas USER_RIGHTS


## Étape 5 — Accorder l'accès SQL Server

Sur l'instance SQL Server qui héberge la base de données Lordalin :

  -- Créer le login pour le gMSA
  CREATE LOGIN [EXAMPLE\gMSA-Lordalin$] FROM WINDOWS;

  -- Accorder l'accès à la base de données Lordalin
  USE [LordalinDB];
  CREATE USER [EXAMPLE\gMSA-Lordalin$] FOR LOGIN [EXAMPLE\gMSA-Lordalin$];
  ALTER ROLE db_datareader ADD MEMBER [EXAMPLE\gMSA-Lordalin$];
  ALTER ROLE db_datawriter ADD MEMBER [EXAMPLE\gMSA-Lordalin$];
  GRANT CREATE TABLE TO [EXAMPLE\gMSA-Lordalin$];


## Étape 6 — Accorder l'accès en lecture aux bases de données AC

Le gMSA doit interroger la base de données de certificats de chaque AC via certutil (RPC/DCOM). Par défaut, les Utilisateurs authentifiés ont l'accès en lecture. Si vos AC sont durcies :

  # Sur chaque serveur AC — ajouter le gMSA au groupe local « Accès DCOM au service de certificats » :
  Add-LocalGroupMember -Group 'Certificate Service DCOM Access' -Member 'EXAMPLE\gMSA-Lordalin$'

  # Et s'assurer que le lancement / l'activation à distance DCOM est accordé (voir Groupes de rôles → Étape 2d)


## Étape 7 — Configurer dans Lordalin

1. Naviguer vers Paramètres → Paramètres d'application → Base de données
2. Sélectionner SQL Server comme moteur de base de données
3. Définir l'authentification sur **Auth Windows — Compte de service**
4. Entrer le nom de compte gMSA : EXAMPLE\gMSA-Lordalin$
   (le champ mot de passe sera automatiquement grisé — les mots de passe gMSA sont gérés par AD)
5. Cliquer sur Tester la connexion pour vérifier
6. Si la synchronisation de base de données AC est activée, le service Lordalin CA Sync s'exécutera sous cette même identité gMSA

ℹ Le $ final dans le nom de compte (p. ex. gMSA-Lordalin$) est requis — il identifie le compte comme compte de service géré. Lordalin détecte automatiquement les comptes gMSA par ce suffixe.",

"SQL Server Setup" => @"# Installation de SQL Server pour Lordalin
Parce que les ingénieurs PKI ont passé leur carrière à perfectionner les chaînes de certificats, les points de distribution CRL et les cérémonies de clés — et certainement pas à écrire des instructions SELECT — voici un guide simple pour mettre en place une instance SQL Server pour Lordalin.

Ce guide couvre une installation minimale de SQL Server 2022 Express sur Windows Server Core, durcie avec le chiffrement TLS, l'authentification gMSA et l'audit des connexions. Ajustez les chemins, noms et modèles pour correspondre à votre environnement.

## Ce dont vous aurez besoin
• Windows Server (Core ou Desktop Experience) joint à votre domaine
• Média d'installation de SQL Server 2022 Express (ou édition Developer/Standard)
• Un lecteur de données dédié (p. ex. E:\DB) — éviter de placer les fichiers de base sur le lecteur SE
• Un modèle de certificat de domaine pour l'authentification serveur (p. ex. votre modèle de serveur membre)
• Un gMSA créé pour Lordalin (voir Aide → Installation → Compte de service gMSA)
• Un groupe de sécurité AD pour les administrateurs SQL Server (p. ex. YOURDOMAIN\PKI-DBAdmins)

---

## Étape 1 — Installer le moteur SQL Server

Exécuter depuis le média d'installation sur le serveur cible. Cela effectue une installation silencieuse avec TCP activé et les Tubes nommés désactivés :

  Setup.exe /ACTION=Install /FEATURES=SQLEngine ``
    /INSTANCENAME=MSSQLSERVER ``
    /SQLSVCACCOUNT=""NT AUTHORITY\NETWORK SERVICE"" ``
    /SQLSYSADMINACCOUNTS=""BUILTIN\Administrators"" ``
    /TCPENABLED=1 /NPENABLED=0 ``
    /IACCEPTSQLSERVERLICENSETERMS /QS

ℹ Remplacer MSSQLSERVER par une instance nommée si nécessaire. L'option /QS affiche la progression sans nécessiter d'interaction.


## Étape 2 — Vérifier le service et le port

Confirmer que SQL Server est en cours d'exécution et écoute sur TCP 1433 :

  Get-Service MSSQLSERVER
  netstat -ano | findstr 1433

Si le port n'écoute pas, vérifier que TCP/IP est activé dans le Gestionnaire de configuration SQL Server ou via le registre.


## Étape 3 — Ouvrir le pare-feu Windows

Créer une règle de pare-feu entrante pour autoriser le trafic SQL Server :

  New-NetFirewallRule -DisplayName ""SQL Server 1433"" ``
    -Direction Inbound -Protocol TCP -LocalPort 1433 -Action Allow

ℹ Pour une sécurité plus stricte, restreindre la règle à n'autoriser que le trafic provenant de l'IP du serveur Lordalin en utilisant -RemoteAddress.


## Étape 4 — Lier un certificat de domaine (chiffrement TLS)

Lier votre certificat de serveur de domaine à SQL Server via le registre. Remplacer l'empreinte par la valeur de votre certificat :

  $cert = Get-ChildItem Cert:\LocalMachine\My |
    Where-Object { $_.Subject -match 'CN=YOURSERVER' -and $_.NotAfter -gt (Get-Date) } |
    Sort-Object NotAfter -Descending | Select-Object -First 1

  Set-ItemProperty -Path ""HKLM:\SOFTWARE\Microsoft\Microsoft SQL Server\MSSQL16.MSSQLSERVER\MSSQLServer\SuperSocketNetLib"" ``
    -Name ""Certificate"" -Value $cert.Thumbprint.ToLower()

ℹ Le chemin du registre inclut la version SQL Server (MSSQL16 = SQL 2022). Ajuster pour votre version.


## Étape 5 — Accorder l'accès à la clé privée au service SQL

Le compte de service SQL Server doit pouvoir lire la clé privée du certificat :

  $rsaKey  = [System.Security.Cryptography.X509Certificates.RSACertificateExtensions]::GetRSAPrivateKey($cert)
  $keyPath = ""C:\ProgramData\Microsoft\Crypto\RSA\MachineKeys\$($rsaKey.Key.UniqueName)""
  $acl     = Get-Acl $keyPath
  $rule    = New-Object System.Security.AccessControl.FileSystemAccessRule(
               ""NT Service\MSSQLSERVER"", ""Read"", ""Allow"")
  $acl.AddAccessRule($rule)
  Set-Acl -Path $keyPath -AclObject $acl


## Étape 6 — Activer le chiffrement forcé

Rejeter toute tentative de connexion non chiffrée :

  Set-ItemProperty -Path ""HKLM:\SOFTWARE\Microsoft\Microsoft SQL Server\MSSQL16.MSSQLSERVER\MSSQLServer\SuperSocketNetLib"" ``
    -Name ""ForceEncryption"" -Value 1
  Restart-Service MSSQLSERVER -Force


## Étape 7 — Automatiser la reliure du certificat lors du renouvellement

SQL Server stocke l'empreinte du certificat dans le registre. Lorsque le certificat se renouvelle, l'empreinte change et SQL Server échouera à démarrer TLS jusqu'à ce que le registre soit mis à jour.

Créer un script PowerShell (p. ex. E:\Scripts\RebindSQLCert.ps1) qui :
1. Trouve le nouveau certificat valide émis depuis votre modèle de serveur
2. Accorde l'accès à la clé privée au compte de service SQL
3. Met à jour l'empreinte dans le registre
4. Redémarre SQL Server
5. Écrit une entrée de journal d'événements Application pour audit

Puis créer une tâche planifiée déclenchée par l'ID d'événement 1006 dans le journal CertificateServicesClient-Lifecycle-System/Operational, filtré sur votre modèle de certificat serveur. Exécuter en tant que SYSTEM.

ℹ Cela garantit que SQL Server relie automatiquement le bon certificat lors du renouvellement sans intervention manuelle.


## Étape 8 — Créer la base de données Lordalin

Se connecter à SQL Server et créer la base sur votre lecteur de données :

  CREATE DATABASE [Lordalin]
  ON PRIMARY (
    NAME = N'Lordalin',
    FILENAME = N'E:\DB\Lordalin.mdf',
    SIZE = 100MB, FILEGROWTH = 50MB)
  LOG ON (
    NAME = N'Lordalin_log',
    FILENAME = N'E:\DB\Lordalin_log.ldf',
    SIZE = 50MB, FILEGROWTH = 25MB);

ℹ Remplacer E:\DB par le chemin de votre lecteur de données. Dimensionner les fichiers selon le nombre d'AC et le volume attendu de journaux d'audit.


## Étape 9 — Configurer l'accès gMSA

Créer un login Windows pour le gMSA et lui accorder la propriété de la base de données Lordalin :

  CREATE LOGIN [YOURDOMAIN\your-gmsa$] FROM WINDOWS;
  USE [Lordalin];
  CREATE USER [YOURDOMAIN\your-gmsa$] FOR LOGIN [YOURDOMAIN\your-gmsa$];
  ALTER ROLE db_owner ADD MEMBER [YOURDOMAIN\your-gmsa$];

ℹ La propriété PrincipalsAllowedToRetrieveManagedPassword du gMSA doit inclure le compte d'ordinateur du serveur Lordalin. Vérifier avec : Test-ADServiceAccount -Identity your-gmsa


## Étape 10 — Configurer le groupe d'administrateurs DBA

Accorder l'accès administratif via un groupe de sécurité AD — ne jamais utiliser de comptes individuels :

  CREATE LOGIN [YOURDOMAIN\PKI-DBAdmins] FROM WINDOWS;
  ALTER SERVER ROLE sysadmin ADD MEMBER [YOURDOMAIN\PKI-DBAdmins];


## Étape 11 — Activer l'audit des connexions

Configurer l'audit SQL Server pour journaliser toutes les tentatives d'authentification :

  CREATE SERVER AUDIT [LoginAudit]
  TO FILE (FILEPATH = 'E:\DB\Audit\', MAXSIZE = 100MB,
    MAX_ROLLOVER_FILES = 10)
  WITH (QUEUE_DELAY = 1000, ON_FAILURE = CONTINUE);
  ALTER SERVER AUDIT [LoginAudit] WITH (STATE = ON);

  CREATE SERVER AUDIT SPECIFICATION [LoginAuditSpec]
  FOR SERVER AUDIT [LoginAudit]
  ADD (SUCCESSFUL_LOGIN_GROUP),
  ADD (FAILED_LOGIN_GROUP)
  WITH (STATE = ON);

Pour interroger l'activité d'authentification récente :

  SELECT
    CONVERT(varchar(19), event_time, 120) AS [Time],
    action_id AS [Result],
    server_principal_name AS [User],
    client_ip AS [Client IP]
  FROM sys.fn_get_audit_file('E:\DB\Audit\*.sqlaudit', DEFAULT, DEFAULT)
  WHERE event_time > DATEADD(minute, -5, GETUTCDATE())
  ORDER BY event_time DESC;


## Étape 12 — Configurer la connexion Lordalin

Dans Lordalin, naviguer vers Paramètres → Paramètres d'application → Base de données :
1. Définir le moteur de base de données sur **SQL Server**
2. Définir l'authentification sur **Auth Windows — Compte de service**
3. Entrer le nom de compte gMSA (p. ex. YOURDOMAIN\your-gmsa$)
4. Entrer Serveur / Hôte : le FQDN de votre SQL Server (p. ex. db01.yourdomain.com)
5. Entrer Base de données : Lordalin
6. Confirmer que **Exiger une connexion chiffrée (TLS / SSL)** est coché (par défaut). Cela ajoute `Encrypt=true;TrustServerCertificate=true` à la chaîne de connexion construite par Lordalin, correspondant à la posture Force Encryption de l'Étape 6. Décocher bascule la chaîne de connexion vers `Encrypt=false` et déclenche le contrôle **DB-001 — Chiffrement de la connexion à la base d'audit** lors de la prochaine évaluation comme constat d'auto-évaluation ; gardez la case cochée sauf pour des tests de labo de courte durée.
7. Cliquer sur **Tester la connexion** pour vérifier
8. Cliquer sur **Appliquer** pour sauvegarder et migrer les données si demandé

ℹ Le chiffrement TLS est imposé du côté SQL Server (Étape 6 / `ForceEncryption=1`) ET demandé par la chaîne de connexion de Lordalin (case à cocher de l'Étape 12). Toutes les machines jointes au domaine font confiance automatiquement à l'AC émettrice via l'inscription automatique — aucune configuration manuelle de confiance de certificat n'est nécessaire sur le serveur Lordalin.",

"Role Groups" => @"# Groupes de rôles
Lordalin et les tâches de gestion ADCS requièrent des droits spécifiques dans Active Directory et sur les serveurs AC eux-mêmes. Ces droits devraient être délégués à des groupes de sécurité dédiés basés sur les rôles — non assignés à des comptes utilisateur individuels, et non remplis par l'appartenance Administrateur de domaine.

⚠ Administrateur de domaine est un compte hautement privilégié qui accorde un accès illimité à l'ensemble du domaine. Utiliser Administrateur de domaine pour exécuter Lordalin ou gérer ADCS est sur-privilégié et viole les principes de moindre privilège. Un compte Administrateur de domaine compromis qui a interagi avec des serveurs AC est un incident de sécurité critique. Utilisez plutôt les groupes PKI dédiés ci-dessous.

## Structure de groupe recommandée

### Administrateurs PKI
Objectif : Contrôle administratif complet de l'infrastructure ADCS.
Membres typiques : chefs d'équipe PKI, ingénieurs d'infrastructure seniors.
Droits requis :
• Administrateurs locaux sur tous les serveurs AC
• Rôle Administrateur d'AC sur chaque AC (certsrv → Propriétés AC → Sécurité)
• Rôle Gestionnaire de certificats sur chaque AC (certsrv → Propriétés AC → Sécurité)
• Contrôle total sur CN=Public Key Services,CN=Services,CN=Configuration,DC=… (et tous les objets enfants)
• Écriture sur CN=Certificate Templates,CN=Public Key Services,… (créer, modifier, supprimer des modèles)
• Écriture sur CN=NTAuthCertificates,CN=Public Key Services,… (publier les certificats AC d'entreprise)
• Écriture sur CN=OID,CN=Public Key Services,… (enregistrer des OID de politique personnalisés)
• Inscrire sur tout modèle de certificat utilisé pour les opérations d'administration PKI (p. ex. CA Exchange, OCSP)

### Opérateurs PKI
Objectif : Opérations quotidiennes d'AC — approuver/refuser les demandes, gérer les CRL, surveiller l'état.
Membres typiques : centre d'opérations, support niveau 2.
Droits requis :
• Rôle Gestionnaire de certificats sur chaque AC (permet émettre, refuser, révoquer, voir les demandes)
• Membre du groupe local Lecteurs des journaux d'événements sur chaque AC (pour la surveillance des journaux d'événements)
• Lecture sur la clé de registre AC (HKLM\SYSTEM\CurrentControlSet\Services\CertSvc\Configuration) pour la production de rapports opérationnels
• Autorisation d'écriture sur le partage de fichiers CRL / AIA ou répertoire virtuel IIS si responsable de la publication manuelle des CRL

### Auditeurs PKI
Objectif : Accès en lecture seule pour évaluer l'environnement PKI et examiner la configuration.
Membres typiques : évaluateurs de sécurité, équipe de conformité, le compte Windows utilisé pour exécuter Lordalin.
Droits requis :
• Lecture sur HKLM\SYSTEM\CurrentControlSet\Services\CertSvc\Configuration sur chaque AC
• Lecture sur HKLM\SOFTWARE sur chaque AC (détection NDES, site IIS)
• Membre du groupe local Lecteurs des journaux d'événements sur chaque AC (pour l'accès au journal d'événements AC)
• Lecture sur CN=Public Key Services,CN=Services,CN=Configuration,DC=… (énumération de modèles et de services d'inscription)
• Accès réseau DCOM/RPC aux serveurs AC (TCP 135 + ports dynamiques hauts)
• Accès en lecture à SYSVOL (évaluation de la politique d'inscription automatique et des modèles liés aux GPO)
• Aucun rôle Gestionnaire de certificats ou Administrateur d'AC requis

ℹ Lordalin s'exécute sous le compte Windows actuellement connecté. Ce compte a besoin de droits de niveau Auditeurs PKI pour une évaluation en lecture seule, de droits de niveau Opérateurs PKI pour approuver/refuser/révoquer, et de droits de niveau Administrateurs PKI pour publier des CRL, modifier des modèles ou effectuer l'administration AC.


## Étape 1 — Créer les groupes dans Active Directory

Créer chaque groupe en tant que groupe de sécurité global. Ajuster le chemin OU pour votre domaine :

  $ou = 'OU=PKI,OU=Service Groups,DC=contoso,DC=com'
  New-ADGroup -Name 'PKI Admins'    -GroupScope Global -GroupCategory Security -Path $ou
  New-ADGroup -Name 'PKI Operators' -GroupScope Global -GroupCategory Security -Path $ou
  New-ADGroup -Name 'PKI Auditors'  -GroupScope Global -GroupCategory Security -Path $ou


## Étape 2 — Déléguer les droits sur chaque serveur AC

Exécuter sur chaque serveur AC en tant qu'Administrateur local. Remplacer CONTOSO par votre nom NetBIOS de domaine.

### 2a — Rôles AC (MMC certsrv)
1. Ouvrir Autorité de certification (certsrv.msc) sur l'AC
2. Clic droit sur le nom AC → Propriétés → onglet Sécurité
3. Ajouter PKI Admins :    accorder Administrateur d'AC + Gestionnaire de certificats (Autoriser)
4. Ajouter PKI Operators : accorder Gestionnaire de certificats (Autoriser)
5. Ajouter PKI Auditors :  accorder Lecture (Autoriser)

### 2b — Lecture du registre (PKI Auditors et PKI Operators)
Requis pour que Lordalin lise la configuration AC sans droits d'administrateur local.
Exécuter sur chaque AC (en tant qu'Admin), une fois pour chaque groupe :

  foreach ($grp in @('CONTOSO\PKI Auditors','CONTOSO\PKI Operators')) {
      $path = 'HKLM:\SYSTEM\CurrentControlSet\Services\CertSvc\Configuration'
      $acl  = Get-Acl $path
      $rule = New-Object System.Security.AccessControl.RegistryAccessRule(
                  $grp, 'ReadKey', 'ContainerInherit,ObjectInherit', 'None', 'Allow')
      $acl.AddAccessRule($rule)
      Set-Acl $path $acl
      Write-Host ""Granted ReadKey on CertSvc\Configuration to $grp""
  }

Pour également accorder l'accès en lecture à SOFTWARE (nécessaire pour la détection NDES et IIS par Lordalin) :

  foreach ($grp in @('CONTOSO\PKI Auditors','CONTOSO\PKI Operators')) {
      $path = 'HKLM:\SOFTWARE'
      $acl  = Get-Acl $path
      $rule = New-Object System.Security.AccessControl.RegistryAccessRule(
                  $grp, 'ReadKey', 'ContainerInherit,ObjectInherit', 'None', 'Allow')
      $acl.AddAccessRule($rule)
      Set-Acl $path $acl
      Write-Host ""Granted ReadKey on SOFTWARE to $grp""
  }

### 2c — Lecteurs des journaux d'événements (PKI Auditors, PKI Operators)
Requis pour lire le journal d'événements Application AC pour les vérifications d'état et d'événements de sauvegarde.
Exécuter sur chaque serveur AC :

  Add-LocalGroupMember -Group 'Event Log Readers' -Member 'CONTOSO\PKI Auditors'
  Add-LocalGroupMember -Group 'Event Log Readers' -Member 'CONTOSO\PKI Operators'

### 2d — DCOM / Activation à distance (PKI Auditors)
Requis pour que Lordalin interroge l'AC via ICertAdmin2 (interface certutil / COM).
Exécuter sur chaque serveur AC :

  # Ouvrir Services de composants → Ordinateurs → Poste de travail → Config DCOM
  # Localiser « CertSrv Request » (ou « Autorité de certification ») → clic droit → Propriétés
  # Onglet Sécurité → Autorisations de lancement et d'activation → Modifier
  # Ajouter CONTOSO\PKI Auditors : Autoriser le lancement à distance + Autoriser l'activation à distance

Ou via PowerShell (définit la sécurité DCOM personnalisée sur le CLSID CertSvc) :

  # D'abord : obtenir le CLSID pour CertSrv
  $clsid = (Get-ItemProperty 'HKLM:\SOFTWARE\Classes\CertificateAuthority.Request\CLSID').'(default)'
  Write-Host ""CertSrv CLSID: $clsid""
  # Puis accorder le lancement / l'activation à distance via la MMC Services de composants pour ce CLSID
  # (l'édition d'ACL DCOM PowerShell nécessite un SDDL binaire personnalisé — utiliser l'interface graphique pour la fiabilité)

### 2e — Pare-feu Windows (sur les serveurs AC)
Lordalin se connecte aux serveurs AC en utilisant RPC/DCOM. S'assurer que les règles entrantes suivantes sont activées sur chaque AC :

  # Activer les règles entrantes intégrées DCOM / RPC :
  Enable-NetFirewallRule -DisplayGroup 'COM+ Network Access'
  Enable-NetFirewallRule -DisplayGroup 'Remote Event Log Management'
  Enable-NetFirewallRule -DisplayGroup 'Windows Management Instrumentation (WMI)'

  # Ou créer une règle restreinte n'autorisant que l'hôte Lordalin (recommandé) :
  $lordalinHost = '10.0.0.50'   # remplacer par l'IP de la machine exécutant Lordalin
  New-NetFirewallRule -DisplayName 'Lordalin RPC-DCOM Inbound' ``
      -Direction Inbound -Protocol TCP -LocalPort 135 ``
      -RemoteAddress $lordalinHost -Action Allow
  # Les ports dynamiques hauts (49152–65535) doivent également être autorisés pour les rappels DCOM.
  # Le groupe de règles COM+ Network Access couvre à la fois le mappeur de points de terminaison (135) et les ports dynamiques.


## Étape 3 — Déléguer les droits dans Active Directory

Exécuter depuis n'importe quelle station de travail jointe au domaine avec AD PowerShell et Administrateur de domaine (ou équivalent Écriture sur la partition Configuration). Remplacer DC=contoso,DC=com par le DN de votre domaine.

### 3a — Conteneur Public Key Services (tous les sous-conteneurs)

  $pks     = 'CN=Public Key Services,CN=Services,CN=Configuration,DC=contoso,DC=com'
  $admins  = 'CONTOSO\PKI Admins'
  $auditors= 'CONTOSO\PKI Auditors'

  # PKI Admins — Contrôle total, hérité par tous les objets enfants
  dsacls $pks /G ""$($admins):GA"" /I:T

  # PKI Auditors — Lecture (lister, lire les propriétés, lire les sous-objets), hérité
  dsacls $pks /G ""$($auditors):GR"" /I:T

### 3b — NTAuthCertificates (PKI Admins uniquement)
Requis pour publier les nouveaux certificats AC d'entreprise dans le magasin NTAuth de la forêt :

  $nta = 'CN=NTAuthCertificates,CN=Public Key Services,CN=Services,CN=Configuration,DC=contoso,DC=com'
  dsacls $nta /G ""CONTOSO\PKI Admins:GA""

### 3c — Modèles de certificat (PKI Admins)
Les objets modèles sont des objets enfants du conteneur Public Key Services. La concession de l'Étape 3a les couvre si /I:T (hériter) est utilisé. Vérifier explicitement :

  $tmpl = 'CN=Certificate Templates,CN=Public Key Services,CN=Services,CN=Configuration,DC=contoso,DC=com'
  dsacls $tmpl /G ""CONTOSO\PKI Admins:GA"" /I:T

### 3d — Conteneur Enrollment Services (PKI Admins)
Requis pour modifier l'objet de services d'inscription AC (p. ex. changer les indicateurs, publier CRL) :

  $es = 'CN=Enrollment Services,CN=Public Key Services,CN=Services,CN=Configuration,DC=contoso,DC=com'
  dsacls $es /G ""CONTOSO\PKI Admins:GA"" /I:T

### 3e — Conteneur OID (PKI Admins — facultatif, pour les OID de politique personnalisés)

  $oid = 'CN=OID,CN=Public Key Services,CN=Services,CN=Configuration,DC=contoso,DC=com'
  dsacls $oid /G ""CONTOSO\PKI Admins:GA"" /I:T

### 3f — Conteneur KRA (PKI Admins — requis si l'archivage / récupération de clés est utilisé)

  $kra = 'CN=KRA,CN=Public Key Services,CN=Services,CN=Configuration,DC=contoso,DC=com'
  dsacls $kra /G ""CONTOSO\PKI Admins:GA"" /I:T

### 3g — Délégation GPO (PKI Admins — requis pour les GPO d'inscription automatique et de déploiement de modèles)
Utiliser la Console de gestion des stratégies de groupe (GPMC) ou PowerShell pour déléguer les droits Édition :

  # Exemple : accorder à PKI Admins Édition sur le GPO « PKI Autoenrollment »
  $gpo = Get-GPO -Name 'PKI Autoenrollment'
  Set-GPPermissions -Guid $gpo.Id -TargetName 'PKI Admins' -TargetType Group ``
      -PermissionLevel GpoEditDeleteModifySecurity


## Étape 4 — Vérifier la délégation

### Vérifier l'assignation du rôle AC (exécuter en tant que membre de PKI Auditors) :

  certutil -ping          # devrait signaler que l'interface ICertRequest2 est disponible
  certutil -cainfo        # devrait retourner le nom et le type AC sans erreur

### Vérifier la lecture du registre (exécuter en tant que PKI Auditors) :

  Get-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Services\CertSvc\Configuration'
  # Devrait retourner le nom AC, le chemin de la base, etc. sans accès refusé.

### Vérifier la lecture du journal d'événements (exécuter en tant que PKI Auditors) :

  Get-WinEvent -LogName Application -MaxEvents 5 -ComputerName <serveur AC>
  # Devrait retourner les événements sans « PermissionDenied ».

### Vérifier la lecture AD (exécuter en tant que PKI Auditors) :

  Get-ADObject -SearchBase 'CN=Certificate Templates,CN=Public Key Services,CN=Services,CN=Configuration,DC=contoso,DC=com' ``
               -Filter * -Properties DisplayName | Select DisplayName
  # Devrait lister tous les modèles de certificat.

### Vérifier que PKI Admins peut modifier un modèle (tester dans un labo d'abord) :

  Set-ADObject -Identity 'CN=User,CN=Certificate Templates,...' -Replace @{flags=0x20}
  # Devrait réussir sans accès refusé.


## Étape 5 — Ajouter les groupes à Lordalin

Une fois créés et délégués, ajouter chaque groupe à Paramètres → Paramètres d'application → Groupes PKI.
• Activer la case « Groupe de rôle » pour chaque groupe PKI — Lordalin utilise cet indicateur pour croiser les références d'appartenance pendant l'évaluation des risques et pour mettre en évidence les constats liés aux privilèges.
• Les groupes hors rôles (p. ex. groupes de demandeurs de certificats, groupes de département) peuvent être ajoutés sans l'indicateur Groupe de rôle pour la seule visibilité de l'appartenance.",

"Air-Gapped Environments" => @"# Environnements à isolement strict (air-gap)
Lordalin prend en charge les déploiements de mises à jour entièrement hors ligne pour les environnements sans accès Internet. Au lieu de tirer les mises à jour du canal en ligne par défaut, Lordalin peut lire son manifeste de mise à jour et ses fichiers depuis un partage de fichiers local, un chemin UNC ou un serveur HTTP interne.

## Comment fonctionnent les mises à jour Lordalin
Lorsque Lordalin recherche des mises à jour, il lit un fichier **versions.json** depuis la source de mise à jour configurée. Ce fichier liste toutes les versions disponibles et pointe vers un fichier **JSON de manifeste** par version. Le manifeste liste chaque fichier de la version avec son URL de téléchargement, son hachage SHA-256 et sa taille. Lordalin compare le manifeste à ses fichiers locaux et ne télécharge que ce qui a changé.

## Ce que vous devez mettre en miroir
Pour chaque version que vous voulez rendre disponible hors ligne, vous avez besoin de deux choses :
1. Le fichier d'index **versions.json** (un fichier, mis à jour à chaque version)
2. Le **dossier de version** contenant le manifeste de version et tous les fichiers d'application

## Étape 1 — Télécharger la version depuis une machine connectée à Internet

Sur une machine avec accès Internet, télécharger les fichiers de version depuis le canal de mise à jour Lordalin :

  # Créer un dossier miroir local
  mkdir C:\LordalinMirror

  # Télécharger versions.json (l'index)
  Invoke-WebRequest -Uri ""https://www.vendor.example/pki/Lordalin/versions.json"" ``
      -OutFile ""C:\LordalinMirror\versions.json""

  # Lire versions.json pour trouver l'URL du dernier manifeste
  $versions = Get-Content ""C:\LordalinMirror\versions.json"" | ConvertFrom-Json
  $latest   = $versions.versions | Sort-Object { [version]$_.version } -Descending | Select-Object -First 1
  Write-Host ""Dernière version : $($latest.version)  Manifeste : $($latest.manifest)""

  # Télécharger le manifeste
  $manifestUrl  = ""https://www.vendor.example/pki/Lordalin/$($latest.manifest)""
  $manifestDir  = Split-Path $latest.manifest
  $localDir     = Join-Path ""C:\LordalinMirror"" $manifestDir
  New-Item -ItemType Directory -Path $localDir -Force | Out-Null
  Invoke-WebRequest -Uri $manifestUrl -OutFile (Join-Path ""C:\LordalinMirror"" $latest.manifest)

  # Télécharger chaque fichier listé dans le manifeste
  $manifest = Get-Content (Join-Path ""C:\LordalinMirror"" $latest.manifest) | ConvertFrom-Json
  foreach ($file in $manifest.files) {
      $dest = Join-Path $localDir $file.name
      Write-Host ""Téléchargement de $($file.name)...""
      Invoke-WebRequest -Uri $file.url -OutFile $dest
  }

ℹ Si le manifeste contient un installer_url au lieu de fichiers individuels, téléchargez l'EXE d'installation à la place.


## Étape 2 — Mettre à jour versions.json pour les chemins locaux

Modifier versions.json pour que le chemin du manifeste soit relatif à la racine du miroir local :

  {
    ""channel"": ""Miroir isolement strict"",
    ""versions"": [
      {
        ""version"": ""1.0.812"",
        ""manifest"": ""1.0.812/manifest.json""
      }
    ]
  }

Puis modifier le manifeste de version (p. ex. 1.0.812/manifest.json) pour que l'URL de chaque fichier pointe vers le chemin local :

  {
    ""version"": ""1.0.812"",
    ""files"": [
      { ""name"": ""Lordalin.exe"",      ""url"": ""Lordalin.exe"",      ""sha256"": ""abc123..."", ""size"": 12345 },
      { ""name"": ""Lordalin.dll"",      ""url"": ""Lordalin.dll"",      ""sha256"": ""def456..."", ""size"": 67890 }
    ]
  }

ℹ Les URL de fichiers dans le manifeste peuvent être des chemins relatifs. Lordalin les résout par rapport à l'emplacement du manifeste lui-même.


## Étape 3 — Copier le miroir vers le réseau à isolement strict

Transférer le dossier miroir complet vers le réseau à isolement strict en utilisant des supports approuvés (USB, disque optique ou diode de données unidirectionnelle) :

  C:\LordalinMirror\
    versions.json
    1.0.812\
      manifest.json
      Lordalin.exe
      Lordalin.dll
      ...

Placez-le sur un serveur de fichiers partagé accessible à toutes les installations Lordalin, p. ex. :
  \\FILESERVER\LordalinUpdates\


## Étape 4 — Configurer Lordalin pour utiliser le miroir local

Sur chaque installation Lordalin :
1. Naviguer vers Paramètres → Paramètres d'application → Application
2. Dans le champ URL de source de mise à jour, entrer le chemin UNC ou l'URL HTTP locale :
   • UNC :  \\FILESERVER\LordalinUpdates\
   • HTTP : http://intranet.yourdomain.com/lordalin-updates/
3. Cliquer sur Enregistrer et appliquer

Lordalin vérifiera maintenant versions.json depuis cet emplacement et appliquera les mises à jour à partir des fichiers locaux.


## Étape 5 — Mettre à jour le miroir pour les nouvelles versions

Lorsqu'une nouvelle version est publiée :
1. Sur la machine connectée à Internet, répéter l'Étape 1 pour télécharger la nouvelle version
2. Ajouter la nouvelle entrée de version à versions.json
3. Transférer les fichiers mis à jour vers le miroir à isolement strict
4. Les installations Lordalin récupéreront la nouvelle version lors de leur prochaine vérification de mise à jour

ℹ Vous pouvez conserver plusieurs versions dans le miroir. Lordalin choisit toujours le numéro de version le plus élevé dans versions.json.


## Référence du format de fichier manifeste

### versions.json
  {
    ""channel"": ""Mon canal à isolement strict"",
    ""versions"": [
      { ""version"": ""1.0.800"", ""manifest"": ""1.0.800/manifest.json"" },
      { ""version"": ""1.0.812"", ""manifest"": ""1.0.812/manifest.json"" }
    ]
  }

### manifest.json (par version)
  {
    ""version"": ""1.0.812"",
    ""files"": [
      {
        ""name"":   ""Lordalin.exe"",
        ""url"":    ""Lordalin.exe"",
        ""sha256"": ""a1b2c3d4e5f6..."",
        ""size"":   1234567
      }
    ]
  }

Ou, pour les mises à jour basées sur un installateur :
  {
    ""version"": ""1.0.812"",
    ""installer_url"": ""LordalinSetup_1.0.812.exe"",
    ""installer_sha256"": ""f6e5d4c3b2a1...""
  }

ℹ Les hachages SHA-256 sont vérifiés avant d'appliquer toute mise à jour. Les fichiers modifiés sont rejetés.",

        _ => "# " + topic + "\n\nAucun contenu d'aide disponible pour cette rubrique."
        };
    }
}
