<?php
declare(strict_types=1);

namespace Lanvedor\MailGuard;

/**
 * Plans and carries out the removal of one MailGuard Server installation: its files, its database,
 * its update-check cron file, and, left to the caller, the inventory collector, its cron file and
 * a subdomain the setup created.
 */
final class Uninstall
{
    private const PRODUCT = 'lanvedor-mailguard-server';
    private const CRON_MARKER = '# LANVEDOR MailGuard Server update checker';

    public function __construct(private readonly string $root)
    {
    }

    /** What execute would remove, with an id that changes whenever any of it changes. */
    public function plan(): array
    {
        $origin = $this->readJson('/var/hosting-origin.json');
        $database = $this->readJson('/var/setup-database.json');
        $id = substr(hash('sha256', $this->root), 0, 12);
        $plan = [
            'product' => self::PRODUCT,
            'root' => $this->root,
            'domain' => is_string($origin['domain'] ?? null) ? $origin['domain'] : '',
            'subdomain_parent' => ($origin['created_by_mailguard'] ?? false) === true && is_string($origin['parent'] ?? null) ? $origin['parent'] : '',
            'database' => is_string($database['name'] ?? null) ? $database['name'] : '',
            'cron' => '/etc/cron.d/lanvedor-mailguard-' . $id,
        ];
        $plan['items'] = array_values(array_filter([
            ['item' => 'files', 'target' => $this->root],
            $plan['database'] !== '' ? ['item' => 'database', 'target' => $plan['database']] : null,
            ['item' => 'cron', 'target' => $plan['cron']],
            ['item' => 'inventory_cron', 'target' => '/etc/cron.d/lanvedor-mailguard-inventory-' . $id],
            ['item' => 'inventory_collector', 'target' => '/usr/local/lib/lanvedor-mailguard-inventory-' . $id . '.py'],
            $plan['subdomain_parent'] !== '' ? ['item' => 'subdomain', 'target' => $plan['domain']] : null,
        ]));
        $plan['id'] = hash('sha256', json_encode($plan, JSON_UNESCAPED_SLASHES | JSON_THROW_ON_ERROR));
        return $plan;
    }

    public function execute(string $id, string $confirmation, bool $removeDatabase, bool $removeSubdomain, bool $externalSubdomain): array
    {
        $plan = $this->plan();
        if ($confirmation !== 'MAILGUARD') {
            throw new \RuntimeException('The confirmation word is wrong; nothing was removed.');
        }
        if (!hash_equals($plan['id'], $id)) {
            throw new \RuntimeException('The installation changed since the plan was made; nothing was removed.');
        }
        $results = [];
        $remaining = [];
        foreach ($plan['items'] as $item) {
            switch ($item['item']) {
                case 'database':
                    if (!$removeDatabase) {
                        $status = 'kept';
                    } elseif ($this->plesk(['bin', 'database', '--remove', $plan['database']])) {
                        $status = 'removed';
                    } else {
                        $status = 'failed';
                        $remaining[] = 'Database: ' . $plan['database'];
                    }
                    break;
                case 'cron':
                    $status = $this->removeCron($plan['cron']);
                    break;
                case 'inventory_cron':
                case 'inventory_collector':
                    $status = 'left_to_caller';
                    break;
                case 'subdomain':
                    $status = $removeSubdomain && $externalSubdomain ? 'left_to_caller' : 'kept';
                    break;
                default:
                    $status = 'pending';
            }
            $results[] = ['item' => $item['item'], 'status' => $status];
        }
        // The files go last: this script and its library are among them.
        $this->removeTree($this->root, $remaining);
        foreach ($results as &$result) {
            if ($result['item'] === 'files') {
                $result['status'] = $this->exists($this->root) ? 'failed' : 'removed';
            }
        }
        unset($result);
        if ($this->exists($plan['cron'])) {
            $remaining[] = $plan['cron'];
        }
        return ['product' => self::PRODUCT, 'root' => $this->root, 'id' => $plan['id'], 'results' => $results,
            'remaining' => array_values(array_unique($remaining))];
    }

    private function readJson(string $relative): array
    {
        $path = $this->root . $relative;
        if (is_link($path) || !is_file($path)) {
            return [];
        }
        $value = json_decode((string)file_get_contents($path), true);
        return is_array($value) ? $value : [];
    }

    /** Only a cron file that this product wrote is removed. */
    private function removeCron(string $path): string
    {
        if (!$this->exists($path)) {
            return 'absent';
        }
        if (is_link($path) || !str_starts_with((string)file_get_contents($path), self::CRON_MARKER)) {
            return 'kept_foreign';
        }
        return @unlink($path) ? 'removed' : 'failed';
    }

    /** Removes a tree without following symbolic links; what stays is added to $remaining. */
    private function removeTree(string $path, array &$remaining): void
    {
        if (!is_link($path) && is_dir($path)) {
            foreach (scandir($path) ?: [] as $name) {
                if ($name !== '.' && $name !== '..') {
                    $this->removeTree($path . '/' . $name, $remaining);
                }
            }
            if (!@rmdir($path)) {
                $remaining[] = $path;
            }
        } elseif (!@unlink($path)) {
            $remaining[] = $path;
        }
    }

    private function exists(string $path): bool
    {
        clearstatcache();
        return is_link($path) || file_exists($path);
    }

    /** Runs the Plesk command line without a shell; true when it succeeded. */
    private function plesk(array $arguments): bool
    {
        $process = @proc_open(array_merge(['plesk'], $arguments), [1 => ['file', '/dev/null', 'w'], 2 => ['file', '/dev/null', 'w']], $pipes);
        return is_resource($process) && proc_close($process) === 0;
    }
}
